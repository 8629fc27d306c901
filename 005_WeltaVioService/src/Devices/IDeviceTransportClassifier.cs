using WeltaVio.Devices.Contracts;
using Netimobiledevice.Usbmuxd;

namespace WeltaVio.Service.Devices;

/// <summary>Classifies a usbmux device connection as USB, direct Wi-Fi, or relay.</summary>
public interface IDeviceTransportClassifier
{
    /// <summary>
    /// Decides whether a usbmux connection event is USB, direct Wi-Fi, or relay.
    /// </summary>
    TransportClassification Classify(UsbmuxdConnectionEvent connectionEvent);
}
