using WeltaVio.Core.Infrastructure;

namespace WeltaVio.Service.Diagnostics;

/// <summary>
/// The storage-root problem log beside the pointer file (<see cref="StorageRoot.BootstrapPath"/>); support
/// bundles collect it, and its last line is the unresolved problem the storage inventory shows.
/// </summary>
public static class BootstrapDiagnostic
{
    public static string Path
        => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(StorageRoot.BootstrapPath)!, "storage-root.log");

    /// <summary>The last non-blank line of the log, or null when there is none.</summary>
    public static string? Last
    {
        get
        {
            try
            {
                return File.Exists(Path)
                    ? File.ReadLines(Path).LastOrDefault(line => !string.IsNullOrWhiteSpace(line))?.Trim()
                    : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
