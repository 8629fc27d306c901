using System.IO;
using Shared.Environment;

namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// Where WeltaVio keeps its own files. Shared configuration lives in the WeltaVio folder of local
/// application data, for every workspace; data files live in the current workspace's root
/// beneath the machine storage root (<see cref="StorageRoot"/>).
/// </summary>
public static class WeltaVioPaths
{
    private const string ProductFolder = "WeltaVio";

    /// <summary>The current workspace's root beneath the resolved machine storage root.</summary>
    public static string DerivedStorageRoot => EnvironmentalTruth.RootFor(StorageRoot.Resolve());

    /// <summary>A path beneath <see cref="DerivedStorageRoot"/>; the root itself when no part is given.</summary>
    public static string DataFile(params string[] parts) => Path.Combine([DerivedStorageRoot, .. parts]);

    /// <summary>A path beneath the shared configuration root; the root itself when no part is given.</summary>
    public static string SharedFile(params string[] parts)
        => Path.Combine([Path.Combine(EnvironmentalTruth.LocalAppDataFolder(), ProductFolder), .. parts]);
}
