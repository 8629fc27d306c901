/*
 * Runs a hosted background loop that, when enabled in configuration, waits a startup delay and
 * then repeatedly resolves the backup root path and passes it to the disk-space level evaluator,
 * sleeping for a polling interval between passes. If the path cannot be resolved, that pass is
 * skipped. Other errors in a pass are logged as warnings and the loop keeps going. When the
 * stopping token is cancelled during either delay the loop ends quietly, but cancellation during
 * evaluation is rethrown.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Components;

public sealed class DiskSpaceMonitor : BackgroundService
{
    private readonly IDiskSpaceLevelEvaluator _evaluator;
    private readonly IDevicePathResolver _pathResolver;
    private readonly ServiceConfiguration _config;
    private readonly ILogger<DiskSpaceMonitor> _logger;


    public DiskSpaceMonitor(
        IDiskSpaceLevelEvaluator evaluator,
        IDevicePathResolver pathResolver,
        ServiceConfiguration config,
        ILogger<DiskSpaceMonitor> logger)
    {
        this._evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        this._pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
        this._config = config ?? throw new ArgumentNullException(nameof(config));
        this._logger = logger ?? throw new ArgumentNullException(nameof(logger));

    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {

        var thresholds = this._config.Backup.DiskSpaceThresholds;
        if (!thresholds.Enabled)
        {
            this._logger.LogInformation(
                "[DiskSpaceMonitor] Always-on disk-space monitor disabled by configuration");
            return;
        }

        // Negative values are clamped: the startup delay to zero and the poll interval to at least
        // one second. For example, PollingIntervalSeconds of 0 gives a 1s wait instead of
        // back-to-back polls.
        var startupDelay = TimeSpan.FromSeconds(Math.Max(0, thresholds.StartupDelaySeconds));
        var pollInterval = TimeSpan.FromSeconds(Math.Max(1, thresholds.PollingIntervalSeconds));
        this._logger.LogInformation(
            "[DiskSpaceMonitor] Starting always-on disk-space monitor (startup delay: {Startup}s, poll: {Poll}s, Warn/Crit/Block: {Warn}/{Crit}/{Block} bytes)",
            (int)startupDelay.TotalSeconds, (int)pollInterval.TotalSeconds,
            thresholds.WarningBytes, thresholds.CriticalBytes, thresholds.BlockBytes);

        try
        {
            await Task.Delay(startupDelay, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Shutdown during the startup delay ends the service without a single poll.
            return;
        }

        while (!stoppingToken.IsCancellationRequested)


        {
            try
            {
                var backupRoot = this.ResolveBackupRoot();
                // A null or blank root, including the null returned when resolution fails, skips
                // evaluation, but the loop still waits the poll interval.
                if (!string.IsNullOrWhiteSpace(backupRoot))
                {
                    await this._evaluator.EvaluateAsync(backupRoot, stoppingToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only cancellation caused by the stopping token propagates. An
                // OperationCanceledException from any other source falls through to the general
                // catch and is logged.
                throw;
            }
            catch (Exception ex)
            {
                this._logger.LogWarning(ex, "[DiskSpaceMonitor] Disk-space poll iteration failed (continuing)");
            }

            try
            {
                await Task.Delay(pollInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Turns any resolver exception into null with a debug-level log, so a root that cannot be
    /// resolved yet does not raise a warning on every poll.
    /// </summary>
    private string? ResolveBackupRoot()
    {
        try
        {
            return this._pathResolver.GetBackupRootPath();
        }
        catch (Exception ex)
        {
            this._logger.LogDebug(ex, "[DiskSpaceMonitor] Could not resolve backup root path");
            return null;
        }
    }
}
