using Microsoft.Extensions.Logging;
using WeltaVio.Core.Models;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Orchestration;

/// <summary>
/// Reports extraction progress by tracking percentages for signaling.
/// Implements IExtractionProgressReporter to report real-time progress to the frontend during extraction operations.
/// </summary>
public sealed class ExtractionProgressReporter : ComponentBase, IExtractionProgressReporter, IDisposable
{
    // Heartbeat interval re-broadcasts the last known progress at a steady 2.5s cadence.
    // Long-running checkpoint/backup operations post only a handful of real progress
    // callbacks, which would leave the client with nothing to show for minutes at a time.
    // The first interval equals HeartbeatInterval as well.
    internal static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// Throttle threshold - only report if progress changed by at least 1%.
    /// </summary>
    private const double THROTTLE_PERCENT_THRESHOLD = 1.0;

    /// <summary>
    /// Percentage value representing completion (100%).
    /// </summary>
    private const double COMPLETION_PERCENT = 100.0;

    private readonly IStatusBroadcaster _statusBroadcaster;

    /// <summary>
    /// Timer periodically re-broadcasts the last known progress so the WebSocket channel
    /// never looks frozen during long-running checkpoint/backup operations where callbacks
    /// can be minutes apart.
    /// </summary>
    private readonly System.Threading.Timer _heartbeat;

    /// <summary>
    /// Tracks last reported percentage per device/state combination for throttling.
    /// Key: $"{deviceUdid}_{state}", Value: last percentage reported.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, double> _lastReportedPercent = new();

    /// <summary>
    /// Tracks when each state started for ETC calculation.
    /// Key: $"{deviceUdid}_{state}", Value: UTC time started.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _stateStartTimes = new();

    /// <summary>
    /// Last broadcast seen per device, keyed by device UDID. Lets the heartbeat re-emit
    /// the most recent progress with an updated elapsed time without querying the frontend.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (Device device, ExtractionProgress progress)> _lastBroadcast = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="ExtractionProgressReporter"/> class.
    /// </summary>
    /// <param name="statusBroadcaster">Service broadcaster for broadcasting status events.</param>
    /// <param name="logger">Logger for this component.</param>
    /// <exception cref="ArgumentNullException">Thrown when statusBroadcaster is null.</exception>
    public ExtractionProgressReporter(
        IStatusBroadcaster statusBroadcaster,
        ILogger<ExtractionProgressReporter> logger)
        : base(logger, "Progress Reporter")
    {
        // The timer starts ticking here, so heartbeats can fire as soon as any device has a
        // snapshot.
        _statusBroadcaster = statusBroadcaster ?? throw new ArgumentNullException(nameof(statusBroadcaster));

        // Fire the heartbeat first after one interval; steady-state cadence is HeartbeatInterval.
        _heartbeat = new System.Threading.Timer(
            _ => OnHeartbeat(),
            null,
            HeartbeatInterval,
            HeartbeatInterval);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Disposing the timer stops future heartbeats, but a callback that is already running may
        // still finish.
        _heartbeat.Dispose();
    }

    /// <inheritdoc />
    public Task ReportProgressAsync(
        Device device,
        DeviceState state,
        long itemsProcessed,
        long totalItems,
        string? currentItem = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);

        if (itemsProcessed < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(itemsProcessed), "Items processed cannot be negative");
        }

        if (totalItems < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalItems), "Total items cannot be negative");
        }

        // Calculate percentage
        double percent = totalItems > 0
            ? Math.Min((itemsProcessed / (double)totalItems) * 100.0, COMPLETION_PERCENT)
            : 0.0;

        // When totalItems is zero, the reported percent is 0; the Math.Min cap keeps overcounts
        // such as 12 of 10 at 100%.
        return BroadcastAsync(device, state, percent, itemsProcessed, totalItems, currentItem, cancellationToken);
    }

    /// <inheritdoc />
    public Task ReportProgressAsync(
        Device device,
        DeviceState state,
        ExtractionSubPhase subPhase,
        long itemsProcessed,
        long totalItems,
        string? currentItem = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        // The band bounds are checked before being used to scale the fraction.
        subPhase.Validate();

        if (itemsProcessed < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(itemsProcessed), "Items processed cannot be negative");
        }

        if (totalItems < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(totalItems), "Total items cannot be negative");
        }

        // Compute the within-band fraction for this point in the phase, then map it onto
        // the reserved [StartPercent, EndPercent] range.
        double subFraction = totalItems > 0
            ? Math.Min(itemsProcessed / (double)totalItems, 1.0)
            : 0.0;

        // Example: a band from 40 to 60 at 5 of 10 items gives 40 + 0.5 × 20 = 50%.
        double bandFraction = subPhase.EndPercent - subPhase.StartPercent;
        double percent = subPhase.StartPercent + (subFraction * bandFraction);

        string displayedItem = currentItem is null
            ? subPhase.Name
            : $"{subPhase.Name} — {currentItem}";

        return BroadcastAsync(device, state, percent, itemsProcessed, totalItems, displayedItem, cancellationToken);
    }

    /// <summary>
    /// Shared broadcast path for both overloads: applies throttling, computes derived
    /// fields (elapsed, ETC, operation label), and pushes the progress event.
    /// </summary>
    private async Task BroadcastAsync(
        Device device,
        DeviceState state,
        double percent,
        long itemsProcessed,
        long totalItems,
        string? currentItem,
        CancellationToken cancellationToken)
    {
        // Create key for device/state tracking
        string key = $"{device.Udid}_{state}";

        // Get last reported percentage
        double lastPercent = _lastReportedPercent.GetOrAdd(key, -1.0);

        // Check throttling: skip if less than threshold AND not 100%
        bool shouldBroadcast = ShouldBroadcast(percent, lastPercent);

        // A throttled update is dropped entirely: the last percent, the start time and the
        // heartbeat snapshot are all left unchanged.
        if (!shouldBroadcast)
        {
            // Skip this progress update - too frequent
            return;
        }

        // Update last reported percentage
        _lastReportedPercent[key] = percent;

        // Track state start time for ETC calculation
        DateTime stateStartTime = _stateStartTimes.GetOrAdd(key, DateTime.UtcNow);

        // Calculate elapsed time for this state
        TimeSpan elapsed = DateTime.UtcNow - stateStartTime;

        // Calculate ETC (Estimated Time to Complete) if possible
        TimeSpan? etc = CalculateEta(percent, elapsed);

        // Create progress object with current phase label
        ExtractionProgress progress = new()
        {
            DeviceUdid = device.Udid,
            State = state,
            PercentComplete = percent,
            OperationType = GetOperationLabel(state),
            CurrentItem = currentItem,
            ItemsProcessed = itemsProcessed,
            TotalItems = totalItems,
            ElapsedTime = elapsed,
            EstimatedTimeRemaining = etc
        };

        // Reached completion — nothing left to re-broadcast.
        if (percent >= COMPLETION_PERCENT)
        {
            // Removing the entry at 100% stops the heartbeat from re-sending a finished state
            // forever.
            _lastBroadcast.TryRemove(device.Udid, out _);
        }
        else
        {
            // The latest snapshot per device replaces the previous one, so the heartbeat follows
            // whichever state reported last.
            _lastBroadcast[device.Udid] = (device, progress);
        }

        // Broadcast progress event
        try
        {
            // A broadcast failure is logged and swallowed, so progress reporting never aborts the
            // extraction itself.
            await _statusBroadcaster.BroadcastExtractionProgressAsync(device, progress, cancellationToken);
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to broadcast extraction progress for device {DeviceUdid} in state {State}", device.Udid, state);
        }
    }

    /// <inheritdoc />
    public void UpdateSnapshotAggregate(string deviceUdid, DeviceState state, double aggregatePercent, string? subPhase = null)
    {
        // Only the heartbeat's snapshot of the same state moves; nothing is sent here.
        if (!_lastBroadcast.TryGetValue(deviceUdid, out var last) || last.progress.State != state)
            return;

        _lastBroadcast[deviceUdid] = (last.device, new ExtractionProgress
        {
            DeviceUdid = last.progress.DeviceUdid,
            State = state,
            PercentComplete = Math.Min(aggregatePercent, COMPLETION_PERCENT),
            OperationType = last.progress.OperationType,
            CurrentItem = subPhase ?? last.progress.CurrentItem,
            ItemsProcessed = last.progress.ItemsProcessed,
            TotalItems = last.progress.TotalItems,
            ElapsedTime = last.progress.ElapsedTime,
            EstimatedTimeRemaining = last.progress.EstimatedTimeRemaining
        });
    }

    /// <inheritdoc />
    public void ResetForDevice(Device device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // Clear percentage tracking for this device
        string prefix = device.Udid + "_";
        // The key list is copied with ToList before removing entries, so nothing is removed while
        // its own query is still being enumerated.
        foreach (string key in _lastReportedPercent.Keys.Where(k => k.StartsWith(prefix)).ToList())
            _lastReportedPercent.TryRemove(key, out _);

        // Clear state start times
        foreach (string key in _stateStartTimes.Keys.Where(k => k.StartsWith(prefix)).ToList())
            _stateStartTimes.TryRemove(key, out _);

        // Stop re-broadcasting stale progress for this device
        _lastBroadcast.TryRemove(device.Udid, out _);
    }

    /// <summary>
    /// Determines whether a progress update should be broadcast based on throttling rules.
    /// </summary>
    /// <param name="currentPercent">Current progress percentage.</param>
    /// <param name="lastPercent">Last reported percentage.</param>
    /// <returns>True if progress should be broadcast; otherwise, false.</returns>
    /// <remarks>
    /// Implements 1% throttling:
    /// - Always broadcast if currentPercent - lastPercent >= 1%
    /// - Always broadcast if currentPercent >= 100% (completion)
    /// - Always broadcast if this is the first update (lastPercent < 0)
    /// - Skip otherwise
    /// </remarks>
    private static bool ShouldBroadcast(double currentPercent, double lastPercent)
    {
        // First update for this state
        if (lastPercent < 0)
        {
            // The -1 sentinel from GetOrAdd makes the first update for a key always get through,
            // even at 0%.
            return true;
        }

        // Completion update
        if (currentPercent >= COMPLETION_PERCENT)
        {
            // Completion is always sent, even if it is less than 1% above the last value, for
            // example 99.5 followed by 100.
            return true;
        }

        // Check if change meets threshold
        double change = currentPercent - lastPercent;
        // A decrease produces a negative change and is suppressed until progress climbs 1% above
        // the last sent value.
        return change >= THROTTLE_PERCENT_THRESHOLD;
    }

    /// <summary>
    /// Re-broadcasts the most recent progress snapshot for every active device so the
    /// WebSocket channel stays alive across the long pauses between real progress events
    /// (e.g. a multi-minute WhatsApp checkpoint). Runs on a timer thread and therefore has
    /// no SignalR caller token; it uses <see cref="CancellationToken.None"/>.
    /// </summary>
    private void OnHeartbeat()
    {
        // Enumerating a ConcurrentDictionary while other threads write to it does not throw;
        // entries added or removed during a tick may or may not be seen.
        foreach ((string udid, (Device device, ExtractionProgress progress) snapshot) in _lastBroadcast)
        {
            // This key must be built the same way as in BroadcastAsync, or the start-time lookup
            // will always miss.
            string key = $"{udid}_{snapshot.progress.State}";

            // Elapsed is computed at broadcast time against the current state start, same as
            // in BroadcastAsync; fall back to the snapshot's value if the map lost track.
            TimeSpan elapsed = _stateStartTimes.TryGetValue(key, out DateTime start)
                ? DateTime.UtcNow - start
                : snapshot.progress.ElapsedTime;

            // A new object is built instead of mutating the snapshot, because the snapshot may
            // also be read by a concurrent BroadcastAsync.
            ExtractionProgress heartbeat = new()
            {
                DeviceUdid = snapshot.progress.DeviceUdid,
                State = snapshot.progress.State,
                PercentComplete = snapshot.progress.PercentComplete,
                OperationType = snapshot.progress.OperationType,
                CurrentItem = snapshot.progress.CurrentItem,
                ItemsProcessed = snapshot.progress.ItemsProcessed,
                TotalItems = snapshot.progress.TotalItems,
                ElapsedTime = elapsed,
                EstimatedTimeRemaining = CalculateEta(snapshot.progress.PercentComplete, elapsed)
            };

            // The send is not awaited, so the timer thread is never held up; failures are handled
            // inside BroadcastHeartbeatAsync.
            _ = BroadcastHeartbeatAsync(snapshot.device, heartbeat);
        }
    }

    /// <summary>
    /// Fire-and-forget wrapper so the timer callback never blocks on the WebSocket send.
    /// Logs at Debug level (heartbeats are high-frequency, normal logging would flood).
    /// </summary>
    private async Task BroadcastHeartbeatAsync(Device device, ExtractionProgress progress)
    {
        try
        {
            await _statusBroadcaster.BroadcastExtractionProgressAsync(device, progress, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // A transient WebSocket send failure must not kill the heartbeat loop.
            LogDebug(device, "Extraction progress heartbeat failed: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// Calculates estimated time to complete based on current percentage and elapsed time.
    /// </summary>
    /// <param name="percent">Current progress percentage (0-100).</param>
    /// <param name="elapsed">Elapsed time so far.</param>
    /// <returns>Estimated time to complete, or null if calculation is not possible.</returns>
    private static TimeSpan? CalculateEta(double percent, TimeSpan elapsed)
    {
        // Returning null at 0% avoids dividing by zero, and at 100% there is nothing left to
        // estimate.
        if (percent <= 0 || percent >= COMPLETION_PERCENT)
        {
            return null;
        }

        double remainingPercent = COMPLETION_PERCENT - percent;
        // The estimate is linear: 25% done after 60s gives 60 / 25 × 75 = 180s remaining.
        long etcTicks = (long)(elapsed.Ticks / percent * remainingPercent);

        return TimeSpan.FromTicks(etcTicks);
    }

    /// <summary>
    /// Maps device state to human-readable operation label.
    /// </summary>
    /// <param name="state">The device state.</param>
    /// <returns>Human-readable operation label.</returns>
    private static string GetOperationLabel(DeviceState state)
    {
        return ExtractionLabels.OperationLabelFor(state);
    }
}
