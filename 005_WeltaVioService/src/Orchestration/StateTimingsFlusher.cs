/*
 * Persists the per-state timing rows gathered in a device context, tagging them with the BackupId,
 * medium and type of the device's most recent history entry. The flush does nothing until a
 * history entry with a BackupId exists, so it depends on history being recorded first. The
 * gathered timings are cleared only after a successful write, and any failure is logged rather
 * than thrown.
 */
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Service.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WeltaVio.Service.Orchestration;

/// <inheritdoc />
public sealed class StateTimingsFlusher : IStateTimingsFlusher
{
    private readonly ILogger<StateTimingsFlusher> _logger;
    private readonly IBackupHistoryManager _historyManager;
    private readonly IBackupStateTimingsRepository _repository;

    public StateTimingsFlusher(
        ILogger<StateTimingsFlusher> logger,
        IBackupHistoryManager historyManager,
        IBackupStateTimingsRepository repository)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _historyManager = historyManager ?? throw new ArgumentNullException(nameof(historyManager));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public async Task FlushAsync(DeviceContext context, CancellationToken cancellationToken)
    {
        // A null context throws here, outside the try, so it is the one failure that reaches the
        // caller.
        ArgumentNullException.ThrowIfNull(context);
        var device = context.Device;
        try
        {
            if (!context.StateTimings.HasObservedStates)
                return;

            var mostRecentHistory = _historyManager.GetMostRecent(device);
            if (mostRecentHistory is null || string.IsNullOrEmpty(mostRecentHistory.BackupId))
            {
                _logger.LogDebug("No backup-history entry with a BackupId yet — skipping state-timing flush for {Udid}", device.Udid);
                return;
            }

            // The rows are built against the current UTC time, which serves as the end point for
            // their timings.
            var timings = context.StateTimings.BuildTimings(mostRecentHistory.BackupId, mostRecentHistory.Medium, mostRecentHistory.Type, DateTime.UtcNow);
            if (timings.Count == 0)
                return;

            await _repository.WriteTimingsAsync(device.Udid, timings, cancellationToken);
            // Reset follows the write, so if the write throws, the observed timings remain
            // available to a later flush.
            context.StateTimings.Reset();
            _logger.LogInformation("Persisted {Count} per-state timing row(s) for BackupId={BackupId}", timings.Count, mostRecentHistory.BackupId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to flush per-state timings for {Udid} (non-critical)", device.Udid);
        }
    }
}
