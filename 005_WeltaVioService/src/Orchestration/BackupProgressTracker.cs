using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Orchestration;

/// <summary>
/// Tracks backup progress for devices, managing throttling and ensuring monotonic progress
/// </summary>
public sealed class BackupProgressTracker : ComponentBase, IBackupProgressTracker
{
    // Per-device lock-free throttle state: ConcurrentDictionary + GetOrAdd + Interlocked.
    // Throttle interval in 100ns ticks (NOT milliseconds)
    // TimeProvider.GetUtcNow().UtcTicks returns 100ns ticks, so the threshold must be compared in ticks
    private const long ThrottleIntervalTicks = 10_000_000; // 1 second

    private readonly IStatusBroadcaster _statusBroadcaster;
    private readonly TimeProvider _timeProvider;
    private readonly ConcurrentDictionary<string, long[]> _lastProgressUpdate = new();
    private readonly ConcurrentDictionary<string, double> _maxBroadcastedProgress = new();
    // Device registry: the device is cached on its first progress update.
    private readonly ConcurrentDictionary<string, Device> _deviceRegistry = new();

    /// <summary>
    /// Initializes a new instance of BackupProgressTracker
    /// </summary>
    public BackupProgressTracker(
        IStatusBroadcaster statusBroadcaster,
        ILogger<BackupProgressTracker> logger,
        TimeProvider? timeProvider = null)
        : base(logger, "Progress Tracker")
    {
        _statusBroadcaster = statusBroadcaster ?? throw new ArgumentNullException(nameof(statusBroadcaster));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Reports backup progress: throttles per device, keeps the broadcast value
    /// monotonic and suppresses duplicate broadcasts.
    /// </summary>
    public async Task ReportProgressAsync(BackupProgress progress, CancellationToken cancellationToken)
    {
        if (progress == null)
        {
            throw new ArgumentNullException(nameof(progress));
        }

        try
        {
            // Register the device on first sight.
            var materializedDevice = _deviceRegistry.GetOrAdd(progress.Device.Udid, _ => progress.Device);

            // Throttle check. Overall-progress updates bypass throttle.
            bool shouldSendUpdate = progress.IsOverallProgress || TryClaimBroadcastSlot(progress.Device.Udid);
            if (!shouldSendUpdate)
            {
                LogTrace(progress.Device, "Throttling progress update: {Percentage}%", progress.PercentComplete);
                return; // Don't log throttled updates at all
            }

            // Preparing-phase progress is phase-local and can legitimately go back
            // to 0%, so it is broadcast verbatim instead of being clamped to the
            // maximum, and it does not update _maxBroadcastedProgress.
            if (!progress.IsOverallProgress && IsPreparingWaitingHold(progress))
            {
                await _statusBroadcaster.BroadcastBackupProgressAsync(progress, cancellationToken);
                LogDebug(progress.Device, "Broadcast preparing waiting-hold: {Percentage}%", progress.PercentComplete);
                return;
            }

            // ENSURE MONOTONIC PROGRESS: Never send progress below the maximum
            // we've ever broadcasted for this device. Prevents out-of-order
            // async broadcasts from rendering the bar backwards.
            BackupProgress progressToReport = progress;
            if (!progress.IsOverallProgress)
            {
                _maxBroadcastedProgress.TryGetValue(progress.Device.Udid, out double maxBroadcasted);

                // Clamp to maximum (monotonic), preserving file-progress fields
                if (progress.PercentComplete < maxBroadcasted)
                {
                    // Reconstruct with init-only record (cannot use `with` + set-later).
                    progressToReport = new BackupProgress
                    {
                        Device = progress.Device,
                        State = progress.State,
                        PercentComplete = maxBroadcasted,
                        CurrentFile = progress.CurrentFile,
                        BytesProcessed = progress.BytesProcessed,
                        TotalBytes = progress.TotalBytes,
                        IsOverallProgress = progress.IsOverallProgress,
                        EstimatedTimeRemaining = progress.EstimatedTimeRemaining,
                        ForceBroadcast = progress.ForceBroadcast
                    };
                }

                // Duplicate suppression: skip the broadcast when the value equals
                // what we already sent — UNLESS the caller forced it through
                // (ForceBroadcast).
                bool percentUnchanged = progress.PercentComplete == progressToReport.PercentComplete;
                if (percentUnchanged
                    && !progress.ForceBroadcast
                    && _maxBroadcastedProgress.TryGetValue(progress.Device.Udid, out double previousMax)
                    && progressToReport.PercentComplete == maxBroadcasted)
                {
                    LogTrace(progress.Device, "Suppressing duplicate progress: {Percentage}%", progressToReport.PercentComplete);
                    return;
                }

                // Update maximum broadcasted progress (monotonic high-water mark).
                _maxBroadcastedProgress[progress.Device.Udid] = progressToReport.PercentComplete;
            }

            // Broadcast the value (overall progress is broadcast as reported).
            await _statusBroadcaster.BroadcastBackupProgressAsync(progressToReport, cancellationToken);

            LogDebug(progress.Device, "Broadcast progress: {Percentage}%", progressToReport.PercentComplete);
        }
        catch (Exception ex)
        {
            LogException(ex, progress.Device, "Error reporting backup progress", progress.Device);
            throw;
        }
    }

    /// <summary>
    /// True when the report belongs to the Preparing phase (State=Preparing).
    /// </summary>
    private static bool IsPreparingWaitingHold(BackupProgress progress)
        => progress.State == DeviceState.Preparing;

    private bool TryClaimBroadcastSlot(string deviceUdid)
    {
        var state = _lastProgressUpdate.GetOrAdd(deviceUdid, _ => new long[1]);
        long nowTicks = _timeProvider.GetUtcNow().UtcTicks;

        long snapshot = Interlocked.Read(ref state[0]);
        if (nowTicks - snapshot < ThrottleIntervalTicks)
        {
            return false;
        }

        long prior = Interlocked.CompareExchange(ref state[0], nowTicks, snapshot);
        return prior == snapshot;
    }

    /// <summary>
    /// Checks if a progress update should be broadcast based on throttling
    /// </summary>
    public bool ShouldBroadcast(Device device, double percentComplete)
    {
        ArgumentNullException.ThrowIfNull(device);

        if (string.IsNullOrWhiteSpace(device.Udid))
        {
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));
        }

        // Same lock-free per-device state as ReportProgressAsync.
        var state = _lastProgressUpdate.GetOrAdd(device.Udid, _ => new long[1]);

        long nowTicks = _timeProvider.GetUtcNow().UtcTicks;
        long snapshot = Interlocked.Read(ref state[0]);
        return nowTicks - snapshot >= ThrottleIntervalTicks;
    }

    /// <summary>
    /// Gets the last recorded progress value for a device
    /// </summary>
    public double GetLastProgress(string deviceUdid)
    {
        _maxBroadcastedProgress.TryGetValue(deviceUdid, out double progress);
        return progress;
    }

    /// <summary>
    /// Clears progress tracking state for a device.
    /// The throttle timestamp is zeroed in place so the dictionary entry stays
    /// stable for concurrent callers; the maximum progress and the registered
    /// device are removed.
    /// </summary>
    public void ClearDeviceState(Device device)
    {
        // Wipe the per-device throttle timestamp in place instead of removing the entry.
        if (_lastProgressUpdate.TryGetValue(device.Udid, out var lastUpdate))
        {
            Interlocked.Exchange(ref lastUpdate![0], 0L);
        }
        _maxBroadcastedProgress.TryRemove(device.Udid, out _);
        _deviceRegistry.TryRemove(device.Udid, out _);

        LogTrace("Cleared progress tracking state for device " + device.Udid);
    }
}
