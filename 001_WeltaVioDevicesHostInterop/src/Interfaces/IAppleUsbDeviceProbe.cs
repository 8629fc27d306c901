using System.Collections.Generic;

namespace WeltaVio.Devices.HostInterop.Interfaces;

/// <summary>
///     Inspects the USB bus for any Apple-manufactured device currently attached,
///     independent of whether usbmuxd is running.
/// </summary>
public interface IAppleUsbDeviceProbe
{
    /// <summary>
    ///     Returns true if at least one Apple USB device is currently present on the bus.
    /// </summary>
    bool AnyAppleUsbDevicePresent();

    /// <summary>
    ///     Enumerates currently visible Apple USB devices.
    /// </summary>
    IReadOnlyList<AppleUsbDeviceInfo> EnumerateAppleUsbDevices();
}
