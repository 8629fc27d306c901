using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.SignalR;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.IPC;
using WeltaVio.Core.IPC.Events;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Enums;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Service.Interfaces.Orchestration;
using WeltaVio.Service.IPC;
using WeltaVio.Devices.HostInterop.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.IPC.Events;

namespace WeltaVio.Service.Hubs;

/// <summary>
/// SignalR hub that streams device state-machine events to connected clients.
/// Clients receive real-time updates on device state transitions and backup progress.
/// </summary>
public class EventHub : Hub<IEventHubClient>
{
    private readonly IDeviceStatusProvider _statusProvider;
    private readonly IDeviceDetector _deviceDetector;
    private readonly IDeviceRegistry _deviceRegistry;
    private readonly IUsbmuxdHealthMonitor _usbmuxdHealthMonitor;
    private readonly IDeviceStateView _deviceStateView;
    private readonly ILogger<EventHub> _logger;

    /// <summary>
    /// Initializes the hub with a device status provider used to build initial state snapshots.
    /// </summary>
    /// <param name="statusProvider">Provides initial device status for newly connected clients.</param>
    /// <param name="deviceDetector">Detects currently connected devices for initial state sync.</param>
    /// <param name="deviceRegistry">Registry of user-registered devices for SID-based filtering.</param>
    /// <param name="usbmuxdHealthMonitor">Monitors usbmuxd service health for initial state sync.</param>
    /// <param name="deviceStateView">Provides live device state snapshots for initial state replay.</param>
    /// <param name="logger">Logger for this hub.</param>
    public EventHub(
        IDeviceStatusProvider statusProvider,
        IDeviceDetector deviceDetector,
        IDeviceRegistry deviceRegistry,
        IUsbmuxdHealthMonitor usbmuxdHealthMonitor,
        IDeviceStateView deviceStateView,
        ILogger<EventHub> logger)
    {
        _statusProvider = statusProvider ?? throw new ArgumentNullException(nameof(statusProvider));
        _deviceDetector = deviceDetector ?? throw new ArgumentNullException(nameof(deviceDetector));
        _deviceRegistry = deviceRegistry ?? throw new ArgumentNullException(nameof(deviceRegistry));
        _usbmuxdHealthMonitor = usbmuxdHealthMonitor ?? throw new ArgumentNullException(nameof(usbmuxdHealthMonitor));
        _deviceStateView = deviceStateView ?? throw new ArgumentNullException(nameof(deviceStateView));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Called when a client connects. Sends current state for all connected devices using SID-based filtering.
    /// Only devices registered to the calling Windows user are visible.
    /// </summary>
    public override async Task OnConnectedAsync()
    {
        // The base call runs first, so the hub's own connect handling completes even if the
        // initial sync below fails or returns early.
        await base.OnConnectedAsync();

        // Everything after this point is best effort. Any exception is logged and swallowed, so
        // the connection stays open with a partial or empty initial state instead of being
        // aborted.
        try
        {
            // Get the user's SID from the authentication context
            var userSid = Context.User?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;

            if (string.IsNullOrEmpty(userSid))
            {
                _logger.LogWarning("Client connected without user SID claim. ConnectionId: {ConnectionId}",
                    Context.ConnectionId);
                // A connection with no SID claim stays connected but receives no initial state,
                // because there is no way to tell which devices are its own.
                return;
            }

            _logger.LogInformation("Client connected. ConnectionId: {ConnectionId}, UserSid: {UserSid}",
                Context.ConnectionId, userSid);

            // Get all currently connected devices
            var connectedDevices = await _deviceDetector.GetConnectedDevicesAsync();

            // SID-FIRST: Get devices registered to this SID
            var userRegistrations = _deviceRegistry.GetDevicesBySid(userSid);

            // Filter connected devices to only show those registered to this user
            var userDeviceUdids = new HashSet<string>(userRegistrations.Select(d => d.DeviceUdid));
            // Devices that are connected but not registered to this SID are dropped here, so the
            // initial sync never reveals another user's device. An empty registration list yields
            // an empty set, and the client then receives no device events at all.
            var userDevices = connectedDevices.Where(d => userDeviceUdids.Contains(d.Udid)).ToList();

            // Send initial state for each of the user's connected devices
            foreach (var device in userDevices)
            {
                // Get current status from orchestrator
                var status = await _statusProvider.GetDeviceStatus(device);
                _logger.LogDebug("Device {Udid}: State={State}, Progress={Progress}%",
                    device.Udid, status.State, status.ProgressPercentage);

                // Send initial state
                await Clients.Caller.StateChange(new StateChangeEvent
                {
                    DeviceUdid = device.Udid,
                    Device = device,
                    NewState = status.State.ToString(),
                    OldState = DeviceState.Idle.ToString(),
                    StateEntryTime = status.StateEntryTime ?? DateTime.UtcNow,
                    Timestamp = DateTime.UtcNow
                });

                // Send initial progress if in active backup phase
                if (status.State != DeviceState.Idle)
                {
                    // The step fields come from BackupStateSequence for the same state, which
                    // keeps the index, the completed count and the label consistent with the Phase
                    // string.
                    await Clients.Caller.BackupProgress(new BackupProgressEvent
                    {
                        DeviceUdid = device.Udid,
                        Device = device,
                        PercentComplete = status.ProgressPercentage,
                        Phase = status.State.ToString(),
                        TotalBytes = status.TotalBytes,
                        TransferredBytes = status.BytesProcessed,
                        CurrentOperation = status.CurrentFile ?? string.Empty,
                        EstimatedTimeRemainingSeconds = status.EstimatedTimeRemaining?.TotalSeconds,
                        CurrentStateIndex = BackupStateSequence.IndexFor(status.State),
                        TotalStateCount = BackupStateSequence.TotalStateCount,
                        CompletedStateCount = BackupStateSequence.CompletedCountFor(status.State),
                        CurrentStateLabel = BackupStateSequence.LabelFor(status.State),
                        Timestamp = DateTime.UtcNow
                    });

                    _logger.LogDebug("Sent initial BackupProgress for device {Udid}: {Progress}% in phase {Phase}",
                        device.Udid, status.ProgressPercentage, status.State);
                }
            }

            // SID-scoped replay of every live device state snapshot, so the client receives
            // connectivity/trust/readiness for all of the user's registered devices.
            var userSnapshots = _deviceStateView.GetDevices()
                .Where(s => userDeviceUdids.Contains(s.Udid))
                .ToList();
            _logger.LogDebug(
                "Replaying initial state for {SnapshotCount} live device snapshot(s) to client {ConnectionId}",
                userSnapshots.Count, Context.ConnectionId);
            foreach (var snapshot in userSnapshots)
            {
                await Clients.Caller.DeviceStateChanged(StatusBroadcaster.BuildSnapshotEvent(snapshot));
                _logger.LogDebug(
                    "Replayed initial snapshot for device {Udid}: connectivity={Connectivity}, trust={Trust}, readiness={Readiness}",
                    snapshot.Udid, snapshot.Connectivity, snapshot.Trust, snapshot.Readiness.Readiness);
            }

            // Send initial usbmuxd health state to newly connected client
            var usbmuxdState = _usbmuxdHealthMonitor.CurrentState;
            // Only Unavailable and Failed are pushed. A healthy monitor sends nothing, and the
            // client is expected to treat silence as available.
            if (usbmuxdState == UsbmuxdHealthState.Unavailable || usbmuxdState == UsbmuxdHealthState.Failed)
            {
                // Nothing about repairs is known at connect time, so the repair fields are all
                // sent as false or zero and no reason is given.
                await Clients.Caller.UsbmuxdStateChanged(new UsbmuxdStateChangedEvent
                {
                    IsAvailable = false,
                    AutoRepairAttempted = false,
                    AutoRepairSucceeded = false,
                    FailureReason = null,
                    RepairAttemptsRemaining = 0,
                    Timestamp = DateTime.UtcNow
                });

                _logger.LogInformation("[USBMUXD-HEALTH] Pushed current Unavailable state to newly connected client {ConnectionId}",
                    Context.ConnectionId);
            }

            _logger.LogInformation("Initial state synchronization complete for client {ConnectionId}",
                Context.ConnectionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during OnConnectedAsync for client {ConnectionId}", Context.ConnectionId);
        }
    }

    /// <summary>
    /// Subscribes the calling client to real-time events for a specific device.
    /// Only members of the device group receive events for that device.
    /// </summary>
    /// <param name="deviceUdid">The UDID of the device to subscribe to.</param>
    /// <returns>A task representing the async operation.</returns>
    public async Task JoinDeviceGroupAsync(string deviceUdid)
    {
        // Empty or whitespace UDIDs are rejected before the ownership lookup, so the registry is
        // never queried with them.
        if (string.IsNullOrWhiteSpace(deviceUdid))
        {
            _logger.LogWarning(
                "JoinDeviceGroupAsync called with null/whitespace UDID from connection {ConnectionId}",
                Context.ConnectionId);
            return;  // reject, do not call AddToGroupAsync
        }

        // Ownership is checked before touching the group because group membership is keyed by
        // connection, not by user. Without this check, any caller who knew a UDID could join that
        // device's stream.
        if (!CallerOwnsDevice(deviceUdid, nameof(JoinDeviceGroupAsync)))
            return;

        // Join the redaction-keyed device group for this device.
        var groupKey = RedactionGroup.Key(deviceUdid);
        // The group name comes from RedactionGroup.Key rather than the raw UDID. Joins, leaves and
        // whatever publishes to the group must all derive the key the same way, or the messages
        // will not reach the client.
        await Groups.AddToGroupAsync(Context.ConnectionId, groupKey);

        _logger.LogDebug(
            "Connection {ConnectionId} joined device group {GroupKey}",
            Context.ConnectionId,
            groupKey);
    }

    /// <summary>
    /// Unsubscribes the calling client from a specific device's events.
    /// </summary>
    /// <param name="deviceUdid">The UDID of the device to unsubscribe from.</param>
    /// <returns>A task representing the async operation.</returns>
    public async Task LeaveDeviceGroupAsync(string deviceUdid)
    {
        // Unlike the join path, a blank UDID is ignored here without a warning.
        if (string.IsNullOrWhiteSpace(deviceUdid))
            return;

        // Leaving also requires ownership, so a connection cannot alter group membership for a
        // device registered to another SID, even to remove it.
        if (!CallerOwnsDevice(deviceUdid, nameof(LeaveDeviceGroupAsync)))
            return;

        var groupKey = RedactionGroup.Key(deviceUdid);
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, groupKey);

        _logger.LogDebug(
            "Connection {ConnectionId} left device group {GroupKey}",
            Context.ConnectionId,
            groupKey);
    }

    /// <summary>
    /// Receives a client surface-readiness event over the hub and logs it.
    /// Events with a missing surface id are rejected with a warning.
    /// </summary>
    public Task PublishSurfaceReadiness(SurfaceReadinessEvent readinessEvent)
    {
        // A null event or blank surface id is logged and dropped. Either way the client gets a
        // completed task, and no error reaches the caller.
        if (readinessEvent is null || string.IsNullOrWhiteSpace(readinessEvent.SurfaceId))
        {
            _logger.LogWarning(
                "READY #2331 surface-readiness received with null/empty surface id from connection {ConnectionId}",
                Context.ConnectionId);
            return Task.CompletedTask;
        }

        _logger.LogInformation(
            "READY #2331 surface-readiness received over hub: surfaceId={SurfaceId} realized={Realized} connection={ConnectionId}",
            readinessEvent.SurfaceId,
            readinessEvent.Realized,
            Context.ConnectionId);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Enforces SID isolation on every hub method that mutates this connection's device-group
    /// membership. SignalR's Groups API operates on connection identity, NOT on the Windows SID
    /// claim, so without this guard a client that knew another user's device UDID could subscribe
    /// to that user's event stream. The caller SID is re-resolved and the group is left untouched
    /// unless the UDID is registered to that SID (the same view OnConnectedAsync walks).
    /// </summary>
    private bool CallerOwnsDevice(string deviceUdid, string operationName)
    {
        // The SID is read again on every call instead of being cached from connect time, so each
        // check reflects the current claims and the registry as it is now.
        var userSid = Context.User?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        if (string.IsNullOrEmpty(userSid))
        {
            _logger.LogWarning(
                "{Operation} dropped: connection {ConnectionId} has no SID claim",
                operationName,
                Context.ConnectionId);
            return false;
        }

        var userRegistrations = _deviceRegistry.GetDevicesBySid(userSid);
        // Ordinal comparison means the UDID must match the registered value exactly, including
        // letter case. A UDID that differs only in case is treated as not owned.
        var ownsDevice = userRegistrations.Any(d => string.Equals(d.DeviceUdid, deviceUdid, StringComparison.Ordinal));

        if (!ownsDevice)
        {
            _logger.LogWarning(
                "{Operation} dropped: SID {Sid} does not own device {Udid} (connection {ConnectionId})",
                operationName,
                userSid,
                deviceUdid,
                Context.ConnectionId);
            return false;
        }

        return true;
    }
}
