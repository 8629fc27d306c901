using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Models;
using WeltaVio.Core.Infrastructure;
using Shared.Environment;

namespace WeltaVio.Service.Devices;

/// <summary>
/// Composition-root <see cref="IDeviceRecordStorePathProvider"/>. Places the
/// per-host record store at the configured storage root's <c>device-records.json</c>, resolved
/// through the <see cref="EnvironmentalTruth"/> seam so an environment-selected override is
/// honored, and falls back to the default data location otherwise. Resolution is lazy — it happens
/// on the first record access, never at host-build time.
/// </summary>
public sealed class ConfiguredDeviceRecordStorePathProvider : IDeviceRecordStorePathProvider
{
    private const string FileName = "device-records.json";

    private readonly StorageConfiguration _storage;

    public ConfiguredDeviceRecordStorePathProvider(StorageConfiguration storage)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
    }

    public string GetRecordStorePath()
    {
        // A blank Default falls back to the standard data location; otherwise the environment seam
        // chooses the root.
        string root = !string.IsNullOrWhiteSpace(_storage.Default)
            ? EnvironmentalTruth.RootFor(_storage.Default) // environment-aware seam
            : WeltaVioPaths.DataFile();
        return Path.Combine(root, FileName);
    }
}
