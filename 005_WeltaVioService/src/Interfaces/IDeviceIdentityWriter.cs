namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Persists the device name, model and iOS version reported during a backup for the device identified by its UDID.
/// </summary>
public interface IDeviceIdentityWriter
{
    /// <summary>
    /// Writes the supplied identity fields for the device. Returns true if any field was updated.
    /// </summary>
    bool StampIdentity(string udid, string deviceName, string deviceModel, string productVersion);
}
