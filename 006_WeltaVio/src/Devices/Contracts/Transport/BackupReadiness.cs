namespace WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// Pre-backup transport state tier on <see cref="DeviceConnectivity"/>.
/// Collapses every "is this device ready to back up" signal into
/// a single enum the UI reads directly, so the renderer doesn't
/// need to re-derive the state from raw connectivity + trust +
/// wifi-sync flags in every paint.
///
/// Used by the live query path; the value rides the
/// <c>connectivity.status</c> event (and the corresponding
/// <c>DeviceStatusResponse.BackupReadiness</c> field) so the
/// button's disabled-state and tooltip refresh in lockstep with
/// the device list.
///
/// Distinct from <see cref="DeviceConnectivity"/> because that
/// enum reports the AVDevice connection's network-side
/// reachability — concepts like "reachable via USB" or
/// "reachable via WiFi" — not the higher-level "is this device
/// actually usable for backup right now" answer. A WiFi-USB
/// device that's reachable on both networks, untrusted, and
/// not wifi-sync-enabled is <c>Both</c> on the connectivity
/// axis but <c>TrustNeeded</c> on the readiness axis.
/// </summary>
public enum BackupReadiness
{
    /// <summary>
    /// Backup cannot start over the current connection; the
    /// device has to be connected by USB first.
    /// </summary>
    WaitUsb,
    NotReachable = WaitUsb, Disconnected = WaitUsb,

    /// <summary>
    /// USB-connected and trust state <c>Trusted</c>. Backup
    /// starts via <c>lockdown_start_service(
    /// com.apple.mobilebackup2)</c>; caller re-validates the
    /// pair validation once for transient hiccups. The "happy"
    /// state.
    /// </summary>
    Usb,
    Ready = Usb, UsbReady = Usb, Connected = Usb,

    /// <summary>
    /// No USB cable, but trust state <c>Trusted</c> AND
    /// <c>wireless_lockdown::EnableWifiConnections == true</c>.
    /// Backup routes through the local-bridge
    /// <c>connType=ConnectionTypeNetwork</c> channel with the
    /// existing RE'd IPv6 <c>RNAddr</c> blocks intact. Bytes
    /// flow through the bridge already on the user's path;
    /// no public internet.
    /// </summary>
    Wifi,
    Attemptable = Wifi, TransportReady = Wifi, Degraded = Wifi,

    /// <summary>
    /// Trust either failed or hasn't been attempted this session,
    /// and the device is reachable. User must tap the device's
    /// trust prompt before backup can start. The UI surfaces a
    /// disabled button labelled "Trust <device>" rather than
    /// Start, and the device card carries a passive hint.
    /// </summary>
    TrustNeeded,
    PairedNeedsTrust = TrustNeeded, NeedsTrust = TrustNeeded, Blocked = TrustNeeded,
    /// <summary>Not evaluated yet.</summary>
    Transient,
    RecentlyBackedUp,
    /// <summary>Reachable without a cable, trust unknown: the attempt proceeds and pairs.</summary>
    PendingPair,
}
