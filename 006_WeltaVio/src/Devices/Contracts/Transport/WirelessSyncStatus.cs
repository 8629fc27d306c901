namespace WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// Tri-state for the <c>com.apple.mobile.wireless_lockdown::EnableWifiConnections</c>
/// flag, which is what controls whether the device listens for WiFi
/// sync connections. iOS sends this as an actual boolean value rather
/// than pcsync's string-encoded variants.
/// </summary>
public enum WirelessSyncStatus
{
    /// <summary>
    /// Unknown is 0 and the default, so an unread flag is never mistaken for Disabled.
    /// </summary>
    Unknown,
    Disabled,
    Enabled,
    Wanted,
    Ready = Enabled, WirelessEnabled = Enabled, WirelessDisabled = Disabled
}
