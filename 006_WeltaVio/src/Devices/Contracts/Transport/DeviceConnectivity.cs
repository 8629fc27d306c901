namespace WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// Snapshot of what the daemon currently sees for a paired device.
/// Drives the UI's USB-vs-WiFi indicator and shared enumeration.
/// </summary>
public enum DeviceConnectivity
{
    /// <summary>Cable currently attached only.</summary>
    Usb,
    /// <summary>Device currently on the paired network only (no cable).</summary>
    WiFi,
    /// <summary>Both transports active.</summary>
    Both,
    /// <summary>No active connectivity on any transport.</summary>
    None,
    Connected,
    WifiHeld,
    Network = WiFi, Disconnected = None, Offline = None
}
