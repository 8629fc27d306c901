/*
 * Runs device monitoring as a hosted background service. ExecuteAsync connects the event
 * coordinator to the detector and starts detection and usbmuxd health monitoring. It then starts
 * the backup-history import and stats backfill without waiting for them, and waits until the
 * stopping token is cancelled. StopAsync shuts down the monitors before the base host stop and
 * logs uptime measured from the start time that ExecuteAsync recorded.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Devices.HostInterop.Interfaces;
using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service
{
    /// <summary>
    /// Background service that monitors iPhone devices and orchestrates backups.
    /// </summary>
    public class WeltaVioService : BackgroundService
    {
        private readonly LoggingHelper _serviceLogger;
        private readonly IHostApplicationLifetime _appLifetime;
        private readonly IDeviceDetector _deviceDetector;
        private readonly IUsbmuxdHealthMonitor _usbmuxdHealthMonitor;
        private readonly IDeviceEventCoordinator _deviceEventCoordinator;
        private readonly IBackupHistoryManager _historyManager;
        private readonly WeltaVio.Service.Orchestration.BackupHistoryJsonImporter _historyJsonImporter;
        /// <summary>
        /// Written when ExecuteAsync begins and read by StopAsync to compute the logged uptime.
        /// </summary>
        private DateTime _startedAt;

        public WeltaVioService(
            ILogger<WeltaVioService> logger,
            IHostApplicationLifetime appLifetime,
            IDeviceDetector deviceDetector,
            IUsbmuxdHealthMonitor usbmuxdHealthMonitor,
            IDeviceEventCoordinator deviceEventCoordinator,
            IBackupHistoryManager historyManager,
            WeltaVio.Service.Orchestration.BackupHistoryJsonImporter historyJsonImporter)
        {
            // Each dependency is null-checked here, so a missing registration fails at
            // construction rather than partway through startup.
            _serviceLogger = new LoggingHelper(logger ?? throw new ArgumentNullException(nameof(logger)), "Service");
            _appLifetime = appLifetime ?? throw new ArgumentNullException(nameof(appLifetime));
            _deviceDetector = deviceDetector ?? throw new ArgumentNullException(nameof(deviceDetector));
            _usbmuxdHealthMonitor = usbmuxdHealthMonitor ?? throw new ArgumentNullException(nameof(usbmuxdHealthMonitor));
            _deviceEventCoordinator = deviceEventCoordinator ?? throw new ArgumentNullException(nameof(deviceEventCoordinator));
            _historyManager = historyManager ?? throw new ArgumentNullException(nameof(historyManager));
            _historyJsonImporter = historyJsonImporter ?? throw new ArgumentNullException(nameof(historyJsonImporter));
        }

        /// <summary>
        /// Executes the background service.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Any failure other than cancellation, during startup or while waiting, is logged and
            // stops the whole application instead of leaving the host running without detection.
            try
            {
                // The coordinator subscribes to the detector before detection starts, so events
                // raised as soon as the detector runs have a handler.
                _startedAt = DateTime.UtcNow;
                _serviceLogger.LogInfo("WeltaVio Service starting at {StartTime}", _startedAt);

                // Activate device event coordination first
                _deviceEventCoordinator.Subscribe(_deviceDetector);
                _serviceLogger.LogInfo("Device event coordinator subscribed to device detector");

                // Start device detection
                await _deviceDetector.StartAsync(stoppingToken);
                _serviceLogger.LogInfo("Device detector started successfully");
                // The health monitor starts only after the detector has started, and both use the
                // host's stopping token.
                await _usbmuxdHealthMonitor.StartAsync(stoppingToken);
                _serviceLogger.LogInfo("Usbmuxd health monitor started successfully");

                // Import per-device backup_history.json files, then compute stats for any rows
                // still missing them. Runs in the background so a large history dir doesn't
                // delay detection.
                _ = Task.Run(async () =>
                {
                    // The import runs before the backfill, so stats are computed for rows the
                    // import has just added. This task is not awaited, so its errors never reach
                    // the catch blocks below.
                    await _historyJsonImporter.ImportAllAsync(stoppingToken);
                    await _historyManager.BackfillMissingStatsAsync(stoppingToken);
                }, stoppingToken);

                // The infinite delay ends only through cancellation, which throws an
                // OperationCanceledException that the first catch handles as a normal shutdown.
                _serviceLogger.LogInfo("Service is now running and monitoring for device connections");

                // Keep the service running until cancellation is requested
                await Task.Delay(Timeout.Infinite, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                _serviceLogger.LogInfo("Service is shutting down gracefully");
            }
            catch (Exception ex)
            {
                _serviceLogger.LogException(ex, "Fatal error in service execution");
                // Signals the host to shut down, which in turn triggers StopAsync.
                _appLifetime.StopApplication();
            }
        }

        /// <summary>
        /// Stops the background service.
        /// </summary>
        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            _serviceLogger.LogInfo("WeltaVio Service stopping");

            // Components stop in reverse start order, health monitor first and then the detector.
            // After that, base.StopAsync cancels the stopping token and waits for ExecuteAsync to
            // finish.
            await _usbmuxdHealthMonitor.StopAsync(cancellationToken);
            await _deviceDetector.StopAsync(cancellationToken);
            await base.StopAsync(cancellationToken);

            _serviceLogger.LogInfo("WeltaVio Service stopped successfully. Uptime: {Uptime}", 
                                 DateTime.UtcNow - _startedAt);
        }
    }
}
