using System;

namespace WeltaVio.Core.Services;

/// <summary>
/// Names of root-folder entries that are NOT device folders. Pure policy,
/// no dependencies.
/// </summary>
public static class DeviceStorageFolders
{
    /// <summary>
    /// Entries starting with a dot or named "workspaces" (any case) never count as devices when
    /// listing a storage root; blank names are rejected too.
    /// </summary>
    public static bool IsDeviceFolderName(string folderName)
        => !string.IsNullOrWhiteSpace(folderName)
           && !folderName.StartsWith('.')
           && !string.Equals(folderName, "workspaces", StringComparison.OrdinalIgnoreCase);
}
