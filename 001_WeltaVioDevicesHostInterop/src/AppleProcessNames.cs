namespace WeltaVio.Devices.HostInterop;

/// <summary>
///     Canonical names of the Apple background processes that usbmuxd relies on.
/// </summary>
public static class AppleProcessNames
{
    /// <summary>Windows app: modern Apple Devices.</summary>
    public const string AppleDevices = "AppleDevices";

    /// <summary>Core service: usbmuxd-compatible multiplexer.</summary>
    public const string AppleMobileDeviceProcess = "AppleMobileDeviceProcess";

    /// <summary>Shim that starts AMDP on demand.</summary>
    public const string AppleMobileDeviceLauncher = "AppleMobileDeviceLauncher";

    /// <summary>Apple Devices backup/update agent.</summary>
    public const string AmpDevicesAgent = "AMPDevicesAgent";

    /// <summary>Windows service name of the Apple Mobile Device Service.</summary>
    public const string AppleMobileDeviceService = "Apple Mobile Device Service";
}
