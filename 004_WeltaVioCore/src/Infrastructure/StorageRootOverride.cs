using System.IO;
using WeltaVio.Core.Models;
using Shared.Environment;

namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// The process-lifetime storage root set by the <c>WeltaVio_STORAGE_ROOT</c> environment
/// variable, and the removal of paths that must not be persisted into the shared configuration.
/// </summary>
public static class StorageRootOverride
{
    private const string Variable = "WeltaVio_STORAGE_ROOT";

    /// <summary>The override root, or <see langword="null"/> when the variable is unset or blank.</summary>
    public static string? ConfiguredRoot()
    {
        var value = EnvironmentalTruth.Get(Variable);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// True when a path lies in a named workspace's own tree: a <c>workspaces</c> folder followed
    /// by the workspace's folder, as <see cref="EnvironmentalTruth.RootFor(string, string)"/> derives it.
    /// </summary>
    public static bool IsWorkspaceDerived(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        var segments = Path.GetFullPath(path).Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        // The last segment is skipped: a workspaces folder with no workspace below it is not derived.
        for (var i = 0; i < segments.Length - 1; i++)
        {
            if (string.Equals(segments[i], EnvironmentalTruth.WorkspaceSegment, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>A copy of <paramref name="storage"/> with every workspace-derived path cleared.</summary>
    public static StorageConfiguration WithoutWorkspaceDerivedPaths(StorageConfiguration storage)
        => Without(storage, IsWorkspaceDerived);

    /// <summary>A copy of <paramref name="storage"/> with every path at or beneath <paramref name="overrideRoot"/> cleared.</summary>
    public static StorageConfiguration WithoutOverriddenPaths(StorageConfiguration storage, string overrideRoot)
        => Without(storage, path => IsAtOrBeneath(path, overrideRoot));

    private static StorageConfiguration Without(StorageConfiguration storage, Func<string?, bool> strip)
    {
        ArgumentNullException.ThrowIfNull(storage);
        var copy = storage.Clone();
        if (strip(copy.Default))
            copy.Default = null;

        foreach (var surface in Enum.GetValues<StorageSurface>())
        {
            if (strip(StorageSurfaceScope.Read(copy, surface)))
                StorageSurfaceScope.Clear(copy, surface);
        }
        return copy;
    }

    private static bool IsAtOrBeneath(string? path, string root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
            return false;

        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root.Trim()));
        // The separator check keeps C:\SH2 from counting as beneath C:\SH.
        return fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase)
            && (fullPath.Length == rootPath.Length || fullPath[rootPath.Length] == Path.DirectorySeparatorChar);
    }
}
