namespace WeltaVio.Devices.HostInterop.Interfaces;

/// <summary>
///     Detects whether the "Apple Devices" Windows Store app is installed.
/// </summary>
public interface IAppleDevicesInstallProbe
{
    /// <summary>True iff the Apple Devices app is installed.</summary>
    bool IsAppleDevicesInstalled();
}
