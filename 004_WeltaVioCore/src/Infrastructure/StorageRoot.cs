using System.IO;
using Shared.Environment;

namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// The machine storage root: the <c>WeltaVio_STORAGE_ROOT</c> override, else the root the user
/// chose, kept in the pointer file at <see cref="BootstrapPath"/>, else the shared configuration
/// root.
/// </summary>
public static class StorageRoot
{
    private const string PointerFileName = "storage-root.txt";

    /// <summary>
    /// The pointer file: one line naming the chosen root. It lives under the shared configuration
    /// root, in the current workspace's scope, so it is found before any storage root is known.
    /// </summary>
    public static string BootstrapPath
        => Path.Combine(EnvironmentalTruth.RootFor(WeltaVioPaths.SharedFile()), PointerFileName);

    /// <summary>Resolves the machine storage root; read afresh on every call.</summary>
    public static string Resolve()
        => StorageRootOverride.ConfiguredRoot() ?? ReadPointer() ?? WeltaVioPaths.SharedFile();

    private static string? ReadPointer()
    {
        try
        {
            var path = BootstrapPath;
            if (!File.Exists(path))
                return null;

            var root = File.ReadAllText(path).Trim();
            return root.Length == 0 ? null : root;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable pointer falls back to the default root rather than failing startup.
            return null;
        }
    }
}
