using WeltaVio.Devices.Contracts.Enums;

namespace WeltaVio.App.Client.Services;

/// <summary>Maps the service's usbmuxd health onto the device banner's <see cref="AppleSupportState"/>.</summary>
internal static class AppleSupportStateMapping
{
    internal static AppleSupportState ToSupportState(UsbmuxdHealthState state) => state switch
    {
        UsbmuxdHealthState.Available => AppleSupportState.Present,
        // Unreachable although installed: the service behind it is stopped.
        UsbmuxdHealthState.Unavailable => AppleSupportState.ServiceStopped,
        UsbmuxdHealthState.NotInstalled => AppleSupportState.NotInstalled,
        UsbmuxdHealthState.DriverMissing => AppleSupportState.DriverMissing,
        _ => AppleSupportState.Unknown,
    };
}
