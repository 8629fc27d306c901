using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Devices.Contracts.Enums;

/// <summary>
/// Member order sets the underlying values, with Unknown as 0 and so the default. Append new states
/// at the end so stored or serialised numeric values keep their meaning.
/// </summary>
public enum UsbmuxdHealthState
{
    /// <summary>
    /// Initial state, hasn't been measured yet. The bridge may not
    /// have enumerated yet, or the probe hasn't run. UI should
    /// treat this as "still loading" rather than "bad".
    /// </summary>
    Unknown,

    /// <summary>
    /// usbmuxd is responding on the configured pipe / socket
    /// path. Healthy state for iTunes-backed installs.
    /// </summary>
    Available,

    /// <summary>
    /// usbmuxd is currently unreachable but the iTunes driver /
    /// daemon appear installed — could be a transient hiccup
    /// (service stopped, pipe contention) or some other
    /// environmental issue. Probe again.
    /// </summary>
    Unavailable,

    /// <summary>
    /// Neither iTunes nor its driver was found AND usbmuxd is
    /// unreachable. The user typically needs to install iTunes
    /// AND plug in a device — but iTunes installation is the
    /// actionable item retained.
    /// </summary>
    NotInstalled,

    /// <summary>
    /// iTunes is present but the USB driver (`AppleMobileDeviceService`
    /// on Windows) is missing. usbmuxd will refuse connections.
    /// User has to repair / reinstall iTunes with the driver
    /// component enabled.
    /// </summary>
    DriverMissing,
    Healthy = Available, ServiceUnavailable = Unavailable, Failed = NotInstalled,
    DeviceErrorState = DriverMissing
}
