using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Devices.Contracts.IPC.Events;

/// <summary>
/// Broadcast when this machine's usbmuxd availability -- as observed by the service's own
/// monitor -- changes state. This is the UI's own
/// readiness source per the consolidated locked--repair design: the UI no longer probes on
/// interval, it subscribes to this single push instead. <see
/// cref="StuckDevices"/> is deliberately a raw list rather than counts: the design says a
/// no-identification verdict waits out one confirming observation (two consensus failures)
/// before committing to ANY restart, but only ever restarts non-Apple stacks (iTunes/WMF,
/// never usbmuxd itself) and only while every client listed here is provably on its own
/// reconnect backoff — which cannot be derived from aggregate counts alone; the service already
/// maintains that per-client knowledge via its own <see
/// cref="WeltaVio.Core.IPC.Messages.Requests.ReportStuckDevicesRequest"/> channel.
/// </summary>
[MessageContract(Version = "1.0.0")]
public class UsbmuxdStateChangedEvent : EventBase
{
    /// <summary>
    /// True once usbmuxd last attempted identification successfully; false otherwise.
    /// </summary>
    public bool IsAvailable { get; set; }

    /// <summary>
    /// True when the service restarted non-Apple stacks during this detection cycle.
    /// </summary>
    public bool AutoRepairAttempted { get; set; }

    /// <summary>
    /// True when the automated repair fixed usbmuxd identification (availability re-check passed).
    /// </summary>
    public bool AutoRepairSucceeded { get; set; }

    /// <summary>
    /// When available is false and repair has stopped, carries the concrete cause the automated
    /// repair determined -- null when unavailable only because no device is currently attached
    /// (no-device), or carried alongside a subsequent available=true event. The UI simply
    /// forwards it into the failure dialog body.
    /// </summary>
    public string? FailureReason { get; set; }

    /// <summary>
    /// Repair attempts still remaining this detection cycle (0..0-or-scheduled-max) -- the UI
    /// uses this alongside <see cref="IsAvailable"/> to pick the dialog's own cancel-button
    /// label without needing to know the cycle cap itself.
    /// </summary>
    public int RepairAttemptsRemaining { get; set; }

    /// <summary>
    /// Devices the service currently knows to be attached but unidentified — exactly
    /// <c>udid</c> and best-available display name (<c>null</c> when the UDID mapping could
    /// not be read). See the type's own docs for why this is raw rather than counts.
    /// </summary>
    public IReadOnlyList<StuckDeviceInfo> StuckDevices { get; set; } = [];
}

/// <summary>
/// One entry in <see cref="UsbmuxdStateChangedEvent.StuckDevices"/>.
/// </summary>
public class StuckDeviceInfo
{
    /// <summary>
    /// Required and init-only, so every stuck entry names a device, and a list sent in a broadcast
    /// cannot be changed after it is built. The service may restart non-Apple stacks only when
    /// every listed client is on its own reconnect backoff. That needs one entry per client, not a
    /// total, so a device with no UDID cannot be listed at all.
    /// </summary>
    public required string Udid { get; init; }
    /// <summary>
    /// Null when the UDID-to-name mapping could not be read; the UI must show a fallback such as
    /// the UDID instead of an empty label. A null name never removes the entry from the list, so
    /// restart decisions still see every stuck client.
    /// </summary>
    public string? Name { get; init; }
}
