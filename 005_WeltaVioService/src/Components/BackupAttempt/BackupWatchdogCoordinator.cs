using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Models;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// Owns the mid-backup stall watchdog: starts it with the thresholds for the transport carrying the
/// backup, computes receive throughput, and drains the watchdogs when the attempt is finalized.
/// </summary>
internal sealed class BackupWatchdogCoordinator : ComponentBase, IBackupWatchdogCoordinator
{
    /// <summary>
    /// Cap on how long finalize waits for each watchdog to dispose; after the cap, finalize proceeds anyway.
    /// </summary>
    private const int WatchdogDrainTimeoutSeconds = 5;

    private readonly ILogger _logger;
    private readonly LoggingHelper _log;
    private readonly IStatusBroadcaster _statusBroadcaster;
    private readonly IBackupReconnectSignal _reconnectSignal;
    private readonly ServiceConfiguration _config;
    private readonly IDeviceStateView _stateView;

    /// <summary>
    /// Optional disk-space evaluator passed through to each stall watchdog.
    /// </summary>
    private readonly IDiskSpaceLevelEvaluator? _diskSpaceEvaluator;

    /// <summary>
    /// One classifier instance is shared by every watchdog this coordinator starts.
    /// </summary>
    private readonly IBackupStallClassifier _stallClassifier = new BackupStallClassifier();

    public BackupWatchdogCoordinator(
        ILogger logger,
        IStatusBroadcaster statusBroadcaster,
        IBackupReconnectSignal reconnectSignal,
        ServiceConfiguration config,
        IDeviceStateView stateView,
        IDiskSpaceLevelEvaluator? diskSpaceEvaluator = null)
        : base(logger, "BackupWatchdog")
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _log = new LoggingHelper(logger, "BackupWatchdog");
        _statusBroadcaster = statusBroadcaster ?? throw new ArgumentNullException(nameof(statusBroadcaster));
        _reconnectSignal = reconnectSignal ?? throw new ArgumentNullException(nameof(reconnectSignal));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _stateView = stateView ?? throw new ArgumentNullException(nameof(stateView));
        _diskSpaceEvaluator = diskSpaceEvaluator;
    }

    private bool IsUsbPresent(string udid)
    {
        // A device missing from the state view counts as having no USB, so it gets Wi-Fi
        // thresholds.
        var snap = _stateView.TryGetDevice(udid);
        return snap is not null && snap.Transports.Contains(DeviceTransport.Usb);
    }

    public void StartStallHeartbeat(
        Device device,
        string backupPath,
        BackupAttemptState state,
        CancellationTokenSource heartbeatCts)
    {
        // Thresholds follow the transport currently carrying the backup: USB while a cable is
        // present, otherwise Wi-Fi.
        var currentTransport = IsUsbPresent(device.Udid)
            ? BackupTransport.Usb
            : BackupTransport.Wireless;
        // The transport is sampled once at start; a cable plugged in or pulled later does not
        // change this watchdog's thresholds.
        var thresholds = BuildStallThresholds(currentTransport, _config.Backup);

        var watchdog = new BackupStallWatchdog(
            device,
            backupPath,
            state,
            heartbeatCts,
            _config.Backup.InactivityTimeout.TotalSeconds,
            _statusBroadcaster,
            _stallClassifier,
            _reconnectSignal,
            currentTransport,
            thresholds,
            _logger,
            diskSpaceEvaluator: _diskSpaceEvaluator);
        // Registering under the heartbeat CTS lets DrainStallWatchdogsAsync find exactly the
        // watchdogs started with that same source.
        state.RegisterStallWatchdog(heartbeatCts, watchdog);
    }

    /// <summary>
    /// Stall thresholds for the given transport: USB uses the in-transfer hard cap, Wi-Fi uses the
    /// configured inactivity timeout.
    /// </summary>
    internal static StallThresholds BuildStallThresholds(BackupTransport transport, BackupConfiguration backup)
    {
        // UsbInTransferHardCapSec is in seconds; for example 120 becomes a two-minute idle
        // threshold for USB, while Wi-Fi uses InactivityTimeout as configured.
        var idleTimeSpan = transport == BackupTransport.Usb ? TimeSpan.FromSeconds(backup.UsbInTransferHardCapSec) : backup.InactivityTimeout;
        return new StallThresholds(idleTimeSpan);
    }

    /// <summary>
    /// Compute receive-side throughput (bytes/sec) from <see cref="BackupAttemptState.ThroughputStats"/>;
    /// null when no receive bytes or elapsed time are recorded.
    /// </summary>
    internal static double? ComputeReceiveThroughputBytesPerSec(BackupAttemptState state)
    {
        var stats = state.ThroughputStats;
        // Only the receive half of the tuple is used; write bytes and write time do not affect
        // this value.
        if (stats is not (var rxBytes, var rxElapsed, _, _)) return null;
        // Zero or negative bytes or time give null rather than 0 or a division by zero; for
        // example 10485760 bytes over 4 s gives 2621440 bytes/s.
        if (rxBytes <= 0 || rxElapsed.TotalSeconds <= 0) return null;
        return rxBytes / rxElapsed.TotalSeconds;
    }

    public async Task DrainStallWatchdogsAsync(
        Device device,
        BackupAttemptState state,
        CancellationTokenSource heartbeatCts)
    {
        // Nothing to drain when no watchdog was registered for this heartbeat.
        var disposing = state.TakeStallWatchdogs(heartbeatCts);
        // TakeStallWatchdogs removes the watchdogs from the state, so a second drain for the same
        // heartbeat finds nothing and returns here.
        if (disposing.Count == 0)
        {
            return;
        }
        foreach (var watchdog in disposing)
        {
            try
            {
                // WaitAsync only stops the wait; a timed-out dispose may keep running in the
                // background while finalize goes on to the next watchdog.
                await watchdog.DisposeAsync().AsTask()
                    .WaitAsync(TimeSpan.FromSeconds(WatchdogDrainTimeoutSeconds))
                    .ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // Watchdog did not finish disposing in time — abandon the drain so finalize is not held up.
                _log.LogWarning(device,
                    "Stall watchdog did not drain within {Seconds}s after cancellation — abandoning drain to avoid stalling backup finalize",
                    WatchdogDrainTimeoutSeconds);
            }
            catch (Exception ex)
            {
                // Other dispose faults are logged at debug and swallowed so one failing watchdog
                // never stops the rest from being drained.
                _log.LogDebug(device, "Stall watchdog drain faulted: {Error}", ex.Message);
            }
        }
    }
}
