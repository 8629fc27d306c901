using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Devices;

namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>Store path resolved to the standard WeltaVio data root file.</summary>
internal sealed class DefaultDeviceRecordStorePathProvider : IDeviceRecordStorePathProvider
{
    /// <summary>
    /// Always resolved through WeltaVioPaths, so the record file lives in the WeltaVio data root.
    /// </summary>
    private const string FileName = "device-records.json";

    /// <inheritdoc />
    public string GetRecordStorePath() => WeltaVioPaths.DataFile(FileName);
}
