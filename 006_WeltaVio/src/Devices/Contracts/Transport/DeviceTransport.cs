namespace WeltaVio.Devices.Contracts.Transport;

/// <summary>
/// Coarse "how did the daemon hear from this device" flag, carried
/// on connected/attached/detached messages. Distinct from
/// <see cref="DeviceConnectivity"/> (snapshot of both transports);
/// this flag is the physical-mode axis used by handler vtables.
/// </summary>
public enum DeviceTransport
{
    /// <summary>
    /// Only two values, so every device reports exactly one physical transport. There is no value
    /// for both transports here.
    /// </summary>
    Usb,
    WiFi,
    USB = Usb, UsbCable = Usb, Wifi = WiFi, Network = WiFi
}
