/*
 * Pushes service, device, backup, extraction, update and license events to every connected SignalR
 * client through a typed hub context, with one method per event kind. Each method checks its
 * arguments, builds an event object stamped with the current UTC time, sends it to Clients.All,
 * logs the result, and on failure logs and rethrows. Service-status, backup-progress,
 * extraction-progress, device-connected/disconnected and backup-completed sends pass through a
 * throttle. That throttle keeps per-key timestamps, last seen states, percents and byte counts in
 * plain dictionaries guarded by one lock. The throttle interval comes from the configuration
 * manager, which is read again each time a key already has a recorded time.
 */
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.IPC;
using WeltaVio.Core.IPC.Events;
using WeltaVio.Core.Licensing;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.IPC.Events;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
using WeltaVio.Service.Hubs;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;

namespace WeltaVio.Service.IPC;

/// <summary>
/// Broadcasts real-time events to all connected UI clients via SignalR.
/// </summary>
/// <remarks>
/// <para>
/// Events broadcasted:
/// - ServiceStatus: Service health updates (IsRunning, DeviceCount, BackupCount)
/// - BackupProgress: Real-time backup progress (PercentComplete, FileCount, CurrentFile)
/// - DeviceConnected: Device connection notifications
/// - DeviceDisconnected: Device disconnection notifications
/// </para>
/// <para>
/// Throttling:
/// - Prevents overwhelming clients during high-frequency updates
/// - Throttle interval read from ConfigurationManager on each broadcast
/// </para>
/// </remarks>
public class StatusBroadcaster : ComponentBase, IStatusBroadcaster
{
    /// <summary>
    /// Typed hub context whose Clients.All proxy is the only send path; every Broadcast method goes
    /// through it.
    /// </summary>
    private readonly Microsoft.AspNetCore.SignalR.IHubContext<EventHub, IEventHubClient> _hubContext;
    private readonly IConfigurationManager _configurationManager;
    /// <summary>
    /// Last send time per throttle key. Keys are built from an event kind plus, where present, the
    /// device UDID, state and percent. A key with no entry is never throttled. Guarded by
    /// _throttleLock.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastBroadcastTime = new();
    /// <summary>
    /// Last broadcast state per device, shared by backup and extraction progress. The
    /// "BackupProgress_State_" and "ExtractionProgress_State_" prefixes keep the two flows apart.
    /// Guarded by _throttleLock.
    /// </summary>
    private readonly Dictionary<string, DeviceState> _lastBroadcastState = new();
    /// <summary>
    /// Percent last sent for each device's backup progress, keyed by
    /// "BackupProgress_Percent_{udid}". It is the baseline for the percent-delta filter.
    /// </summary>
    private readonly Dictionary<string, double> _lastBroadcastProgress = new();
    /// <summary>
    /// BytesProcessed last sent for each device's backup progress, under the same key as
    /// _lastBroadcastProgress. It is the baseline for the byte-advance escape hatch.
    /// </summary>
    private readonly Dictionary<string, long> _lastBroadcastBytes = new();

    // Tracks when each device entered its current state. Updated by
    // BroadcastStateChangeAsync.
    private readonly ConcurrentDictionary<string, DateTime> _stateEntryTimes = new();
    /// <summary>
    /// Single lock for the four plain Dictionary fields above. C# lock is re-entrant, so
    /// ShouldBroadcast and UpdateLastBroadcastTime can take it again while a progress method
    /// already holds it.
    /// </summary>
    private readonly object _throttleLock = new();

    // Minimum byte advance (64 MB) that allows a backup progress event through even
    // when the percentage delta is below 0.1%. Tiny variations in transient percent
    // values must not mask meaningful byte-level advances.
    internal const long SignificantByteDelta = 64 * 1024 * 1024L;

    /// <summary>
    /// Hub context and configuration manager must be non-null. The logger and the component name
    /// "Broadcaster" go to ComponentBase, which provides the Log* helpers used throughout.
    /// </summary>
    public StatusBroadcaster(
        IHubContext<EventHub, IEventHubClient> hubContext,
        ILogger<StatusBroadcaster> logger,
        IConfigurationManager configurationManager)
        : base(logger, "Broadcaster")
    {
        _hubContext = hubContext ?? throw new ArgumentNullException(nameof(hubContext));
        _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
    }

    /// <summary>
    /// Sends a service health snapshot, throttled under one shared "ServiceStatus" key whatever the
    /// content.
    /// </summary>
    public async Task BroadcastServiceStatusAsync(ServiceStatus status, CancellationToken cancellationToken = default)
    {
        if (status == null)
        {
            throw new ArgumentNullException(nameof(status));
        }

        // A first call always passes because the key has no recorded time yet.
        if (!ShouldBroadcast("ServiceStatus"))
        {
            LogDebug("Service status broadcast throttled");
            return;
        }

        try
        {
            var statusEvent = new ServiceStatusEvent
            {
                IsRunning = status.IsRunning,
                StartedAt = status.StartedAt,
                ConnectedDevicesCount = status.ConnectedDevicesCount,
                ActiveBackupsCount = status.ActiveBackupsCount,
                Timestamp = DateTime.UtcNow
            };

            // WaitAsync stops the wait when the token is cancelled, but it does not stop the send
            // task that is already running.
            await _hubContext.Clients.All.ServiceStatus(statusEvent).WaitAsync(cancellationToken);

            // The time is stamped only after a successful send, so a failed send leaves the
            // previous time in place and does not hold back the next attempt.
            UpdateLastBroadcastTime("ServiceStatus");

            LogDebug("Broadcasted service status: Running={IsRunning}, Devices={DeviceCount}, Backups={BackupCount}",
                status.IsRunning,
                status.ConnectedDevicesCount,
                status.ActiveBackupsCount);
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to broadcast service status");
            // Rethrown after logging, so callers see the failure as well as the log.
            throw;
        }
    }

    /// <summary>
    /// Example: lastBytes 100 MB and currentBytes 164 MB give a difference of 67,108,864 bytes,
    /// which equals SignificantByteDelta, so the result is true. A shrinking count gives a negative
    /// difference and false.
    /// </summary>
    internal static bool IsSignificantByteAdvance(long lastBytes, long currentBytes)
    {
        return currentBytes - lastBytes >= SignificantByteDelta;
    }

    /// <summary>
    /// Returns true when the current backup progress represents a meaningful byte
    /// advance relative to what was last broadcast for this device.
    /// </summary>
    private bool BytesAdvanced(string progressKey, long currentBytes)
    {
        // A device with no recorded bytes gets lastBytes = 0, so the first comparison is against
        // zero.
        _lastBroadcastBytes.TryGetValue(progressKey, out var lastBytes);
        return IsSignificantByteAdvance(lastBytes, currentBytes);
    }

    /// <summary>
    /// Sends backup progress, reduced per device by a state-change check, a percent-delta filter
    /// with a byte-count escape hatch, and the time throttle, all decided under _throttleLock
    /// before the send.
    /// </summary>
    public async Task BroadcastBackupProgressAsync(BackupProgress progress, CancellationToken cancellationToken = default)
    {
        if (progress == null)
        {
            throw new ArgumentNullException(nameof(progress));
        }

        // The throttle key includes state and percent. A new percent value therefore has no
        // recorded time and passes ShouldBroadcast at once. The interval only holds back repeats
        // of the same state and percent.
        var broadcastKey = $"BackupProgress_{progress.Device.Udid}_{progress.State}_{progress.PercentComplete}";
        var stateKey = $"BackupProgress_State_{progress.Device.Udid}";
        lock (_throttleLock)
        {
            // With no recorded state, the event counts as a state change, so the first progress
            // event for a device always goes out.
            bool isStateChange = true;
            if (_lastBroadcastState.TryGetValue(stateKey, out var lastState))
            {
                isStateChange = lastState != progress.State;
            }

            var progressKey = $"BackupProgress_Percent_{progress.Device.Udid}";
            _lastBroadcastProgress.TryGetValue(progressKey, out var lastProgress);

            // A state change skips both filters and resets the percent and byte baselines, so
            // later deltas are measured from the start of the new state.
            if (isStateChange)
            {
                // When no state was recorded, lastState holds the default DeviceState, and that is
                // what the log shows as the old state.
                LogDebug(progress.Device, "Broadcasting state change: {OldState} -> {NewState}", lastState, progress.State);
                _lastBroadcastState[stateKey] = progress.State;
                _lastBroadcastProgress[progressKey] = progress.PercentComplete;
                _lastBroadcastBytes[progressKey] = progress.BytesProcessed;
                UpdateLastBroadcastTime(broadcastKey);
            }
            else
            {
                // lastProgress is 0 when the device has no recorded percent.
                var percentDelta = Math.Abs(progress.PercentComplete - lastProgress);
                // Byte-advance escape hatch: sub-0.1% percent variations would normally be
                // filtered, but if BytesProcessed advanced by a meaningful margin the
                // transfer is clearly working - let the event through.
                var bytesAdvanced = BytesAdvanced(progressKey, progress.BytesProcessed);
                // Example: last 42.0, now 42.0005, a delta of 0.0005, with bytes up only 10 MB and
                // no force flag, so the event is dropped. The same percent with bytes up 70 MB
                // passes on to the throttle check.
                if (percentDelta < 0.001 && !bytesAdvanced && !progress.ForceBroadcast)
                {
                    LogTrace(progress.Device, "Backup progress broadcast filtered: delta {Delta:F4}% < 0.1% threshold in state {State}", percentDelta, progress.State);
                    return;
                }

                // Bytes advanced or force broadcast: check the throttle interval.
                if (!ShouldBroadcast(broadcastKey))
                {
                    LogTrace(progress.Device, "Backup progress broadcast throttled in state {State} at {Percent}%", progress.State, progress.PercentComplete);
                    return;
                }

                // Baselines move only when the event actually goes out, so small steps keep adding
                // up against the last sent values.
                _lastBroadcastProgress[progressKey] = progress.PercentComplete;
                _lastBroadcastBytes[progressKey] = progress.BytesProcessed;
                UpdateLastBroadcastTime(broadcastKey);
            }
        }

        // The send runs outside the lock, so a slow delivery does not block other progress, status
        // or connection checks.
        try
        {
            // The BackupStateSequence calls turn the state into step index, total, completed count
            // and label for a stepped progress display.
            var progressEvent = new BackupProgressEvent
            {
                DeviceUdid = progress.Device.Udid,
                Device = progress.Device,
                PercentComplete = progress.PercentComplete,
                Phase = progress.State.ToString(),
                TotalBytes = progress.TotalBytes,
                TransferredBytes = progress.BytesProcessed,
                CurrentOperation = progress.CurrentFile ?? string.Empty,
                EstimatedTimeRemainingSeconds = progress.EstimatedTimeRemaining?.TotalSeconds,
                CurrentStateIndex = BackupStateSequence.IndexFor(progress.State),
                TotalStateCount = BackupStateSequence.TotalStateCount,
                CompletedStateCount = BackupStateSequence.CompletedCountFor(progress.State),
                CurrentStateLabel = BackupStateSequence.LabelFor(progress.State),
                Timestamp = DateTime.UtcNow
            };

            await _hubContext.Clients.All.BackupProgress(progressEvent).WaitAsync(cancellationToken);

            // Stamped again after delivery, so the throttle window runs from when the send
            // finished rather than from when it was decided.
            UpdateLastBroadcastTime(broadcastKey);

            LogDebug(progress.Device, "Broadcasted backup progress: {Percent}% complete", progress.PercentComplete);
        }
        catch (Exception ex)
        {
            LogException(ex, progress.Device, "Failed to broadcast backup progress");
            throw;
        }
    }

    /// <summary>
    /// Returns true when the key has never been sent, or when at least the configured
    /// StatusBroadcastThrottleInterval has passed since its last stamp.
    /// </summary>
    private bool ShouldBroadcast(string key)
    {
        lock (_throttleLock)
        {
            // Unknown keys return before the configuration read, so first sends never wait on
            // configuration.
            if (!_lastBroadcastTime.TryGetValue(key, out var lastBroadcast))
            {
                return true;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Blocks synchronously on the async configuration read while holding _throttleLock, so
            // any delay in that read also delays every other caller of the lock.
            var config = _configurationManager.GetConfigurationAsync(CancellationToken.None).GetAwaiter().GetResult();
            sw.Stop();

            // Logs only when the read took longer than 50 ms. The decision itself is unchanged.
            if (sw.ElapsedMilliseconds > 50)
            {
                LogDebug("[DIAG] ShouldBroadcast: GetConfigurationAsync took {ElapsedMs}ms (>50ms threshold, possible contention on _configLock)", sw.ElapsedMilliseconds);
            }

            var throttleInterval = config.Ipc.StatusBroadcastThrottleInterval;

            // Example: with a 1 s interval and a last stamp 400 ms ago, elapsed is below the
            // interval and the method returns false. At exactly 1 s it returns true.
            var elapsed = DateTime.UtcNow - lastBroadcast;
            return elapsed >= throttleInterval;
        }
    }

    /// <summary>
    /// Records the send time for a key under the lock. Callers use it after delivery, and the
    /// progress methods also use it inside their decision block.
    /// </summary>
    private void UpdateLastBroadcastTime(string key)
    {
        lock (_throttleLock)
        {
            _lastBroadcastTime[key] = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Announces a device connection, throttled per UDID. lastBackupDate is optional and is passed
    /// through as null when there is no previous backup.
    /// </summary>
    public async Task BroadcastDeviceConnectedAsync(Device device, DateTime? lastBackupDate = null, CancellationToken cancellationToken = default)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        // The key is separate from the disconnect key, so a connect never throttles the disconnect
        // that follows.
        var broadcastKey = $"DeviceConnected_{device.Udid}";
        if (!ShouldBroadcast(broadcastKey))
        {
            LogDebug(device, "Device connected broadcast throttled");
            return;
        }

        try
        {
            var connectedEvent = new DeviceConnectedEvent
            {
                DeviceUdid = device.Udid,
                Device = device,
                DeviceName = device.DeviceName,
                DeviceModel = device.DeviceModel,
                ProductVersion = device.ProductVersion,
                ConnectedAt = device.ConnectedAt,
                LastBackupDate = lastBackupDate,
                Transport = device.Transport,
                Connectivity = device.Connectivity,
                NetworkAddress = device.NetworkAddress,
                WirelessSyncStatus = device.WirelessSyncStatus,
                Timestamp = DateTime.UtcNow
            };

            await _hubContext.Clients.All.DeviceConnected(connectedEvent).WaitAsync(cancellationToken);

            UpdateLastBroadcastTime(broadcastKey);

            // The branch only changes the debug log text; the event already carries lastBackupDate
            // either way.
            if (lastBackupDate.HasValue)
            {
                LogDebug(device, "Broadcasted device connected (Last backup: {LastBackupDate})", lastBackupDate.Value);
            }
            else
            {
                LogDebug(device, "Broadcasted device connected (No previous backup)");
            }
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to broadcast device connected");
            throw;
        }
    }

    /// <summary>
    /// Announces a device disconnection, throttled per UDID under its own key.
    /// </summary>
    public async Task BroadcastDeviceDisconnectedAsync(Device device, CancellationToken cancellationToken = default)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        var broadcastKey = $"DeviceDisconnected_{device.Udid}";
        if (!ShouldBroadcast(broadcastKey))
        {
            LogDebug(device, "Device disconnected broadcast throttled");
            return;
        }

        try
        {
            var disconnectedEvent = new DeviceDisconnectedEvent
            {
                DeviceUdid = device.Udid,
                Device = device,
                Timestamp = DateTime.UtcNow
            };

            await _hubContext.Clients.All.DeviceDisconnected(disconnectedEvent).WaitAsync(cancellationToken);

            UpdateLastBroadcastTime(broadcastKey);

            // Logged only after delivery and stamping; on failure the catch logs instead.
            LogDebug(device, "Broadcasted device disconnected");
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to broadcast device disconnected");
            throw;
        }
    }

    /// <summary>
    /// Build the canonical <see cref="DeviceStateChangedEvent"/> payload from a
    /// refreshed snapshot. Exposed so the content mapping
    /// can be verified without a live SignalR hub.
    /// </summary>
    public static DeviceStateChangedEvent BuildSnapshotEvent(DeviceStateSnapshot snapshot)
    {
        // Pure mapping with no hub access, so it can be called directly to check the event
        // content.
        ArgumentNullException.ThrowIfNull(snapshot);

        // WiFi wins whenever the snapshot lists it among its transports. An empty list or a
        // USB-only list gives Usb.
        var transport = snapshot.Transports.Contains(DeviceTransport.WiFi)
            ? DeviceTransport.WiFi
            : DeviceTransport.Usb;

        return new DeviceStateChangedEvent
        {
            DeviceUdid = snapshot.Udid,
            Udid = snapshot.Udid,
            Transport = transport,
            Connectivity = snapshot.Connectivity,
            Ip = snapshot.Ip,
            Snapshot = snapshot,
            Timestamp = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Unthrottled: every snapshot refresh is sent as a DeviceStateChanged event.
    /// </summary>
    public async Task BroadcastDeviceSnapshotChangedAsync(DeviceStateSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        try
        {
            var changedEvent = BuildSnapshotEvent(snapshot);

            await _hubContext.Clients.All.DeviceStateChanged(changedEvent).WaitAsync(cancellationToken);

            // Logged at Info level with trust, readiness and connectivity, because snapshot
            // changes are state transitions rather than high-frequency progress.
            LogInfo(BuildLogDevice(snapshot), "Broadcasted refreshed device snapshot: trust={Trust}, readiness={Readiness}, connectivity={Connectivity}",
                snapshot.Trust,
                snapshot.Readiness.Readiness,
                snapshot.Connectivity);
        }
        catch (Exception ex)
        {
            LogException(ex, BuildLogDevice(snapshot), "Failed to broadcast refreshed device snapshot");
            throw;
        }
    }

    /// <summary>
    /// Builds a minimal Device for log context only, turning null name, model and version into
    /// empty strings.
    /// </summary>
    private static Device BuildLogDevice(DeviceStateSnapshot snapshot) => new()
    {
        Udid = snapshot.Udid,
        DeviceName = snapshot.DeviceName ?? string.Empty,
        DeviceModel = snapshot.DeviceModel ?? string.Empty,
        ProductVersion = snapshot.ProductVersion ?? string.Empty
    };

    /// <summary>
    /// Sends the backup-completed summary. It is throttled per UDID unless forceBroadcast is set,
    /// and the send time is stamped even for forced sends.
    /// </summary>
    public async Task BroadcastBackupCompletedAsync(Device device, TimeSpan backupDuration, long storageUsed, DateTime completedAt, long unoptimizedSizeBytes = 0, long actualSizeBytes = 0, Dictionary<string, DomainSavings>? domainBreakdown = null, StorageOptimizationSummary? optimizationSummary = null, long highWaterMarkBytes = 0, long extractionDbSizeBytes = 0, long restingFootprintBytes = 0, int filesBackedUp = 0, int backupType = 0, string errorMessage = null, bool forceBroadcast = false, BackupErrorCode? errorCode = null, CancellationToken cancellationToken = default)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        var broadcastKey = $"BackupCompleted_{device.Udid}";
        // With forceBroadcast true, ShouldBroadcast is not called, so the configuration is not
        // read either.
        if (!forceBroadcast && !ShouldBroadcast(broadcastKey))
        {
            LogDebug(device, "Backup completed broadcast throttled");
            return;
        }

        try
        {
            // Prefer optimizationSummary fields if provided, otherwise use direct parameters
            var finalUnoptimizedSize = optimizationSummary?.UnoptimizedSizeBytes ?? unoptimizedSizeBytes;
            // A non-null optimizationSummary value takes precedence. The parameter is used when
            // the summary is absent or its field is null.
            var finalActualSize = optimizationSummary?.ActualSizeBytes ?? actualSizeBytes;
            // The summary's breakdown is copied into a new dictionary. Otherwise the caller's
            // dictionary, which may be null, is passed as is.
            var finalDomainBreakdown = optimizationSummary != null
                ? optimizationSummary.DomainBreakdown.ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
                : domainBreakdown;

            var completedEvent = new BackupCompletedEvent
            {
                DeviceUdid = device.Udid,
                Device = device,
                BackupDurationSeconds = backupDuration.TotalSeconds,
                StorageUsed = storageUsed,
                CompletedAt = completedAt,
                Timestamp = DateTime.UtcNow
            };

            // Add optimization fields
            completedEvent.WasStorageOptimized = optimizationSummary != null;
            // WasStorageOptimized depends only on whether a summary was given, not on the sizes.
            completedEvent.UnoptimizedSizeBytes = finalUnoptimizedSize;
            completedEvent.ActualSizeBytes = finalActualSize;
            // The mid-backup and sweep savings exist only in the summary, so they are 0 without
            // one.
            completedEvent.MidBackupBytesSaved = optimizationSummary?.MidBackupBytesSaved ?? 0;
            completedEvent.MidBackupFilesStubbed = optimizationSummary?.MidBackupFilesStubbed ?? 0;
            completedEvent.SweepBytesSaved = optimizationSummary?.SweepBytesSaved ?? 0;
            completedEvent.SweepFilesStubbed = optimizationSummary?.SweepFilesStubbed ?? 0;
            completedEvent.DomainBreakdown = finalDomainBreakdown;

            // The footprint, file count, type and error fields are copied from the parameters
            // unchanged. Their defaults are 0 and null.
            completedEvent.HighWaterMarkBytes = highWaterMarkBytes;
            completedEvent.ExtractionDbSizeBytes = extractionDbSizeBytes;
            completedEvent.RestingFootprintBytes = restingFootprintBytes;
            completedEvent.FilesBackedUp = filesBackedUp;
            completedEvent.BackupType = backupType;
            completedEvent.ErrorMessage = errorMessage;
            // Null on successful completion, set on the failure path.
            completedEvent.ErrorCode = errorCode;

            // Delivery happens before stamping, so a failed send does not start a throttle window.
            await _hubContext.Clients.All.BackupCompleted(completedEvent).WaitAsync(cancellationToken);

            UpdateLastBroadcastTime(broadcastKey);

            LogInfo(device, "Broadcasted backup completed: Duration={Duration:F1}s, Storage={Storage} bytes, Optimized={Optimized}",
                backupDuration.TotalSeconds, storageUsed, optimizationSummary != null);
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to broadcast backup completed");
            throw;
        }
    }

    /// <summary>
    /// Sends extraction progress per device. A state change always goes out; within a state, only
    /// the time throttle applies, with no percent or byte filter.
    /// </summary>
    public async Task BroadcastExtractionProgressAsync(Device device, ExtractionProgress progress, CancellationToken cancellationToken = default)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        if (progress == null)
        {
            throw new ArgumentNullException(nameof(progress));
        }

        // As with backup progress, the key includes state and percent, so each new percent value
        // passes the throttle on its first appearance.
        var broadcastKey = $"ExtractionProgress_{device.Udid}_{progress.State}_{progress.PercentComplete}";
        var stateKey = $"ExtractionProgress_State_{device.Udid}";
        // Measures only the wait to enter the lock; anything over 50 ms is logged as contention.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        lock (_throttleLock)
        {
            sw.Stop();
            if (sw.ElapsedMilliseconds > 50)
            {
                LogDebug(device, "[DIAG] BroadcastExtractionProgress: lock(_throttleLock) acquisition took {ElapsedMs}ms (contention detected)", sw.ElapsedMilliseconds);
            }

            // No recorded state counts as a change, so the first extraction event per device is
            // sent.
            bool isStateChange = true;
            if (_lastBroadcastState.TryGetValue(stateKey, out var lastState))
            {
                isStateChange = lastState != progress.State;
            }

            if (isStateChange)
            {
                LogDebug(device, "Broadcasting extraction state change: {OldState} -> {NewState}", lastState, progress.State);
                _lastBroadcastState[stateKey] = progress.State;
                // A state change skips the throttle but still stamps the key.
                UpdateLastBroadcastTime(broadcastKey);
            }
            else
            {
                // Nested lock on the same monitor, which is re-entrant, so it does not deadlock.
                if (!ShouldBroadcast(broadcastKey))
                {
                    LogDebug(device, "Extraction progress broadcast throttled at {Percent}%", progress.PercentComplete);
                    return;
                }

                UpdateLastBroadcastTime(broadcastKey);
            }
        }

        // Unlike the backup path, there is no second stamp after delivery; the stamp taken inside
        // the lock stands.
        try
        {
            var extractionEvent = new ExtractionProgressEvent
            {
                DeviceUdid = device.Udid,
                Device = device,
                PercentComplete = progress.PercentComplete,
                State = progress.State.ToString(),
                OperationType = progress.OperationType ?? string.Empty,
                CurrentItem = progress.CurrentItem ?? string.Empty,
                ItemsProcessed = progress.ItemsProcessed,
                TotalItems = progress.TotalItems,
                EstimatedTimeRemainingSeconds = progress.EstimatedTimeRemaining?.TotalSeconds,
                CurrentStateIndex = BackupStateSequence.IndexFor(progress.State),
                TotalStateCount = BackupStateSequence.TotalStateCount,
                CompletedStateCount = BackupStateSequence.CompletedCountFor(progress.State),
                CurrentStateLabel = BackupStateSequence.LabelFor(progress.State),
                Timestamp = DateTime.UtcNow
            };
            await _hubContext.Clients.All.ExtractionProgress(extractionEvent).WaitAsync(cancellationToken);
            LogDebug(device, "Broadcasted extraction progress: {Percent}% complete ({OperationType})",
                progress.PercentComplete, progress.OperationType);
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Exception broadcasting extraction progress");
            throw;
        }
    }

    /// <summary>
    /// Sends a device state transition, unthrottled, and records when the device entered newState.
    /// </summary>
    public async Task BroadcastStateChangeAsync(
        Device device,
        DeviceState newState,
        DeviceState oldState,
        string errorMessage = null,
        CancellationToken cancellationToken = default)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        try
        {
            // Record the wall-clock time at which this device entered its new state.
            var now = DateTime.UtcNow;
            // Add and update both store the same now, and the event's StateEntryTime uses that
            // same value, so the map and the event agree.
            _ = _stateEntryTimes.AddOrUpdate(device.Udid, now, (_, __) => now);

            var stateChangeEvent = new StateChangeEvent
            {
                DeviceUdid = device.Udid,
                Device = device,
                NewState = newState.ToString(),
                OldState = oldState.ToString(),
                ErrorMessage = errorMessage,
                StateEntryTime = now,
                Timestamp = DateTime.UtcNow
            };

            await _hubContext.Clients.All.StateChange(stateChangeEvent).WaitAsync(cancellationToken);

            // Logged at Error level only when the new state is Error and a non-blank message was
            // given; otherwise at Info.
            if (newState == DeviceState.Error && !string.IsNullOrWhiteSpace(errorMessage))
            {
                LogError(device, "Broadcasted state change: {OldState} -> {NewState}, Error: {ErrorMessage}",
                    oldState, newState, errorMessage);
            }
            else
            {
                LogInfo(device, "Broadcasted state change: {OldState} -> {NewState}",
                    oldState, newState);
            }
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to broadcast state change");
            throw;
        }
    }

    /// <summary>
    /// Reports a finished phase and its duration, unthrottled.
    /// </summary>
    public async Task BroadcastPhaseCompletedAsync(Device device, DeviceState phase, TimeSpan duration, CancellationToken cancellationToken = default)
    {
        // The device must have a non-blank UDID; the exception names Udid as the parameter.
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or whitespace", nameof(device.Udid));

        // Zero or negative durations are rejected, so a phase must report some elapsed time.
        if (duration <= TimeSpan.Zero)
            throw new ArgumentException("Duration must be positive", nameof(duration));

        try
        {
            var phaseEvent = new PhaseCompletedEvent
            {
                DeviceUdid = device.Udid,
                Device = device,
                Phase = phase.ToString(),
                DurationSeconds = duration.TotalSeconds,
                Timestamp = DateTime.UtcNow
            };

            await _hubContext.Clients.All.PhaseCompleted(phaseEvent).WaitAsync(cancellationToken);

            LogInfo(device, "Broadcasted phase completion: {Phase} completed in {Duration}",
                phase, duration);
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to broadcast phase completion");
            throw;
        }
    }

    /// <summary>
    /// Sends usbmuxd availability and repair status, unthrottled.
    /// </summary>
    public async Task BroadcastUsbmuxdStateChangedAsync(bool isAvailable, bool autoRepairAttempted, bool autoRepairSucceeded, string failureReason, int repairAttemptsRemaining, IReadOnlyList<StuckDeviceInfo>? stuckDevices = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // A null stuckDevices becomes an empty array, so the event always has a list and the
            // logged count is 0.
            var stateEvent = new UsbmuxdStateChangedEvent
            {
                IsAvailable = isAvailable,
                AutoRepairAttempted = autoRepairAttempted,
                AutoRepairSucceeded = autoRepairSucceeded,
                FailureReason = failureReason,
                RepairAttemptsRemaining = repairAttemptsRemaining,
                StuckDevices = stuckDevices ?? Array.Empty<StuckDeviceInfo>(),
                Timestamp = DateTime.UtcNow
            };

            await _hubContext.Clients.All.UsbmuxdStateChanged(stateEvent).WaitAsync(cancellationToken);

            LogInfo("[USBMUXD-HEALTH] Broadcasted state change: IsAvailable={IsAvailable}, RepairAttempted={Attempted}, RepairSucceeded={Succeeded}, StuckDevices={StuckCount}",
                isAvailable,
                autoRepairAttempted,
                autoRepairSucceeded,
                stateEvent.StuckDevices.Count);
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to broadcast usbmuxd state change");
            throw;
        }
    }

    /// <summary>
    /// Sends a slow-response warning with the inactivity, threshold and elapsed seconds as given.
    /// There is no throttle, no timestamp, no try/catch and no log here, so exceptions reach the
    /// caller directly.
    /// </summary>
    public async Task BroadcastBackupSlowResponseWarningAsync(Device device, double inactivitySeconds, double thresholdSeconds, double elapsedSeconds, CancellationToken cancellationToken = default)
    {
        await _hubContext.Clients.All.BackupSlowResponseWarning(new BackupSlowResponseWarningEvent
        {
            DeviceUdid = device.Udid,
            Device = device,
            InactivitySeconds = inactivitySeconds,
            ThresholdSeconds = thresholdSeconds,
            ElapsedSeconds = elapsedSeconds
        }).WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Sends an error event, unthrottled, after checking it carries a code.
    /// </summary>
    public async Task BroadcastErrorAsync(ErrorEvent errorEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(errorEvent);

        // Contract guard - every error emitted by the service must carry a classified
        // code so the UI can localise.
        if (string.IsNullOrWhiteSpace(errorEvent.Code))
        {
            // A blank Code is rejected before anything is sent.
            throw new ArgumentException(
                "ErrorEvent.Code must be set to a value from ErrorCodes.",
                nameof(errorEvent));
        }

        // The caller's timestamp is kept unless it is unset; the passed object is changed in
        // place.
        if (errorEvent.Timestamp == default)
        {
            errorEvent.Timestamp = DateTime.UtcNow;
        }

        try
        {
            // Only delivery is awaited. Logging happens afterwards, and with a device when the
            // event has one.
            await _hubContext.Clients.All.Error(errorEvent).WaitAsync(cancellationToken);

            if (errorEvent.Device != null)
            {
                LogError(errorEvent.Device, "Broadcasted error: Code={Code}, Message={Message}",
                    errorEvent.Code, errorEvent.Message);
            }
            else
            {
                // Without a Device, the log falls back to the bare DeviceUdid, or "(none)" when
                // that is also null.
                LogError("Broadcasted error: Code={Code}, Message={Message}, DeviceUdid={DeviceUdid}",
                    errorEvent.Code, errorEvent.Message, errorEvent.DeviceUdid ?? "(none)");
            }
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to broadcast error event (Code={Code})", errorEvent.Code);
            throw;
        }
    }

    /// <summary>
    /// Announces a refreshed license entitlement, unthrottled.
    /// </summary>
    public async Task BroadcastLicenseRefreshedAsync(LicenseEntitlement entitlement, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entitlement);

        try
        {
            // RefreshedAt and Timestamp are read separately from DateTime.UtcNow, so they can
            // differ by a tiny amount.
            var licenseEvent = new WeltaVio.Core.Events.LicenseRefreshedEvent
            {
                Entitlement = entitlement,
                RefreshedAt = DateTime.UtcNow,
                Timestamp = DateTime.UtcNow
            };

            await _hubContext.Clients.All.LicenseRefreshed(licenseEvent).WaitAsync(cancellationToken);

            LogDebug("Broadcasted license refresh: {Tier}", entitlement.Tier);
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to broadcast license refresh");
            throw;
        }
    }

    /// <summary>
    /// Announces an available update. The caller's Timestamp is always overwritten with the current
    /// time.
    /// </summary>
    public async Task BroadcastUpdateAvailableAsync(UpdateAvailableEvent updateEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(updateEvent);

        try
        {
            updateEvent.Timestamp = DateTime.UtcNow;

            await _hubContext.Clients.All.UpdateAvailable(updateEvent).WaitAsync(cancellationToken);

            LogDebug("Broadcasted update available: Version={Version}, Channel={Channel}",
                updateEvent.Version, updateEvent.Channel);
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to broadcast update available (Version={Version})", updateEvent.Version);
            throw;
        }
    }

    /// <summary>
    /// Announces that an update is being applied, overwriting the event's Timestamp before sending,
    /// as BroadcastUpdateAvailableAsync does.
    /// </summary>
    public async Task BroadcastUpdateApplyingAsync(UpdateApplyingEvent applyingEvent, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(applyingEvent);

        try
        {
            applyingEvent.Timestamp = DateTime.UtcNow;

            await _hubContext.Clients.All.UpdateApplying(applyingEvent).WaitAsync(cancellationToken);

            LogDebug("Broadcasted update applying: Version={Version}, ApplyId={ApplyId}",
                applyingEvent.Version, applyingEvent.ApplyId);
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to broadcast update applying (Version={Version})", applyingEvent.Version);
            throw;
        }
    }
}
