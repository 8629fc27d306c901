namespace WeltaVio.Core.Interfaces.Devices;

/// <summary>Yields the service-owned device-record store file path.</summary>
public interface IDeviceRecordStorePathProvider
{
    /// <returns>The full path of the device-record store file.</returns>
    string GetRecordStorePath();
}
