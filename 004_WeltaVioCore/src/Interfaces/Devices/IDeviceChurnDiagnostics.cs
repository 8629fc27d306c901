using System;
namespace WeltaVio.Core.Interfaces.Devices;

/// <summary>
/// Records device supersessions and reports the churn observed for a device.
/// </summary>
public interface IDeviceChurnDiagnostics
{
    /// <summary>
    /// Records each supersession with its UTC time; GetChurn summarises them for a device.
    /// </summary>
    void RecordSupersession(string udid, DateTime atUtc);

    /// <summary>
    /// Takes the current time, so churn is measured over a window ending now.
    /// </summary>
    DeviceChurnSnapshot GetChurn(string udid, DateTime nowUtc);
}
