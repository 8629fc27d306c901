/*
 * Maps USB and Wi-Fi availability flags to a connectivity value or to one preferred transport, and
 * maps a transport back to connectivity.
 */
namespace WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// Maps lockdown interface booleans to <see cref="DeviceConnectivity"/> and <see cref="DeviceTransport"/>.
/// </summary>
public static class TransportConnectivityMap
{
    /// <summary>
    /// When neither flag is set, this falls back to Usb, the same as USB alone.
    /// </summary>
    public static DeviceConnectivity DeriveConnectivity(bool hasUsb, bool hasWiFi) =>
        (hasUsb, hasWiFi) switch
        {
            (true, true) => DeviceConnectivity.Both,
            (true, false) => DeviceConnectivity.Usb,
            (false, true) => DeviceConnectivity.WiFi,
            _ => DeviceConnectivity.Usb,
        };

    /// <summary>
    /// USB wins when both are available.
    /// </summary>
    public static DeviceTransport DerivePreferredTransport(bool hasUsb, bool hasWiFi) =>
        hasUsb ? DeviceTransport.Usb :
        hasWiFi ? DeviceTransport.WiFi :
        DeviceTransport.Usb;

    /// <summary>
    /// Every transport other than WiFi, unknown included, maps to Usb.
    /// </summary>
    public static DeviceConnectivity ToConnectivity(this DeviceTransport transport) =>
        transport == DeviceTransport.WiFi ? DeviceConnectivity.WiFi : DeviceConnectivity.Usb;
}
