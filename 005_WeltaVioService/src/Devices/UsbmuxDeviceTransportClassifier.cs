using Netimobiledevice.Usbmuxd;

namespace WeltaVio.Service.Devices;

/// <summary>How a usbmux-listed device is reached.</summary>
public enum TransportClassification
{
    Unknown,
    Usb,
    /// <summary>Wi-Fi, dialled straight at the device's network address.</summary>
    WifiDirect,
    /// <summary>Wi-Fi, through usbmuxd's Network connection (the relay).</summary>
    UsbmuxRelay,
}

/// <summary>
/// Classifies a usbmuxd attach event by its connection type: a USB entry is USB, a Network
/// entry is a Wi-Fi device that usbmuxd relays. Direct Wi-Fi never shows up in usbmuxd's list.
/// </summary>
public sealed class UsbmuxDeviceTransportClassifier : IDeviceTransportClassifier
{
    public TransportClassification Classify(UsbmuxdConnectionEvent connectionEvent)
        => connectionEvent.Device?.ConnectionType switch
        {
            UsbmuxdConnectionType.Usb => TransportClassification.Usb,
            UsbmuxdConnectionType.Network => TransportClassification.UsbmuxRelay,
            _ => TransportClassification.Unknown,
        };
}
