namespace WeltaVio.Service.Components;

/// <summary>
/// Pure string transform — normalizes a raw MobileBackup2 DataPath
/// (as the device reports it) to the logical path as it appears in
/// a <c>Manifest.db</c>.
/// </summary>
public static class BackupPathNormalizer
{
    private const string RealStagingPrefix = "/private/var/tmp/com.apple.backup/";
    private const string HypotheticalStagingPrefix = "/var/tmp/backupd-";
    private const string PrivateVarMobilePrefix = "/private/var/mobile/";
    private const string VarMobilePrefix = "/var/mobile/";
    private const string MobilePrefix = "/mobile/";
    private const string DotBPrefix = "/.b/";
    private const string MobileSegment = "mobile/";
    private const string StagingOutput = "Staging/";
    private const string ContainerDataApp = "Containers/Data/Application/";
    private const string ContainerSharedAppGroup = "Containers/Shared/AppGroup/";

    /// <summary>
    /// Convert a raw DataPath to its logical Manifest.db form. Total function: never throws,
    /// returns the input unchanged for unknown shapes so callers can still log it.
    /// </summary>
    public static string ToLogicalPath(string? devicePath)
    {
        if (string.IsNullOrEmpty(devicePath)) return string.Empty;

        // 1) /.b/<digits>/<rest> → <rest>, with a leading "mobile/" dropped.
        if (devicePath.StartsWith(DotBPrefix, StringComparison.Ordinal))
        {
            string? stripped = StripDotBPrefix(devicePath);
            // A malformed /.b/ path falls through to the later rules and ends at rule 7, which
            // only drops the leading slash.
            if (stripped is not null)
            {
                // "/.b/3/mobile/Library/x" becomes "Library/x"; "/.b/3/Media/y" becomes "Media/y".
                return stripped.StartsWith(MobileSegment, StringComparison.Ordinal)
                    ? stripped.Substring(MobileSegment.Length)
                    : stripped;
            }
        }

        // 2) Per-session staging: <session-id>/<rest> → Staging/<rest>.
        if (devicePath.StartsWith(RealStagingPrefix, StringComparison.Ordinal))
        {
            string remainder = devicePath.Substring(RealStagingPrefix.Length);
            int firstSlash = remainder.IndexOf('/');
            // With no slash after the session id, the whole remainder is kept:
            // "/private/var/tmp/com.apple.backup/abc" gives "Staging/abc".
            string tail = firstSlash >= 0 ? remainder.Substring(firstSlash + 1) : remainder;
            return StagingOutput + tail;
        }

        // 3) /var/tmp/backupd-<uuid>/<rest> → Staging/<rest>.
        if (devicePath.StartsWith(HypotheticalStagingPrefix, StringComparison.Ordinal))
        {
            int afterUuid = devicePath.IndexOf('/', HypotheticalStagingPrefix.Length);
            // Unlike rule 2, a missing slash after the id yields "Staging/" with an empty tail.
            string tail = afterUuid >= 0 ? devicePath.Substring(afterUuid + 1) : string.Empty;
            return StagingOutput + tail;
        }

        // 4) /private/var/mobile/<rest> → <rest>.
        if (devicePath.StartsWith(PrivateVarMobilePrefix, StringComparison.Ordinal))
            return devicePath.Substring(PrivateVarMobilePrefix.Length);

        // 5) /var/mobile/<rest> → <rest>.
        if (devicePath.StartsWith(VarMobilePrefix, StringComparison.Ordinal))
            return devicePath.Substring(VarMobilePrefix.Length);

        // 6) /mobile/<rest> → <rest>.
        if (devicePath.StartsWith(MobilePrefix, StringComparison.Ordinal))
            return devicePath.Substring(MobilePrefix.Length);

        // 7) Defensive: any other path with an absolute leading slash — strip it.
        if (devicePath.StartsWith('/')) return devicePath.Substring(1);

        // 8) Already a relative logical path (or some unknown form): return as-is.
        return devicePath;
    }

    /// <summary>
    /// Extract the container UUID from a normalized logical path, looking first
    /// under <c>Containers/Data/Application/</c> and then under
    /// <c>Containers/Shared/AppGroup/</c>. Returns <c>null</c> for non-container
    /// paths (e.g. <c>Library/SMS/sms.db</c>, <c>Library/Preferences/...</c>).
    /// </summary>
    public static string? ExtractContainerUuid(string logicalPath)
    {
        string? fromData = TryExtractUuidAfter(logicalPath, ContainerDataApp);
        // The Data/Application match wins even when a Shared/AppGroup prefix appears earlier in
        // the path.
        if (fromData is not null) return fromData;
        return TryExtractUuidAfter(logicalPath, ContainerSharedAppGroup);
    }

    private static string? StripDotBPrefix(string devicePath)
    {
        // "/.b/<digits>/<rest>" → "<rest>": the numeric segment after /.b/ and
        // its trailing slash go away.
        int afterPrefix = DotBPrefix.Length;
        int p = afterPrefix;
        while (p < devicePath.Length && char.IsAsciiDigit(devicePath[p])) p++;
        // At least one digit is required, followed by a slash; "/.b//x" and "/.b/12" both return
        // null.
        if (p > afterPrefix && p < devicePath.Length && devicePath[p] == '/')
        {
            return devicePath.Substring(p + 1);
        }
        return null;
    }

    private static string? TryExtractUuidAfter(string path, string prefix)
    {
        // Matches the prefix anywhere in the path, not only at the start, and uses the first
        // occurrence.
        int i = path.IndexOf(prefix, StringComparison.Ordinal);
        if (i < 0) return null;
        int after = i + prefix.Length;
        // A path ending right at the prefix has no UUID segment, so null is returned.
        if (after >= path.Length) return null;
        int slash = path.IndexOf('/', after);
        // "Containers/Data/Application/ABC/Documents/f" gives "ABC"; the segment is not checked
        // for UUID shape.
        string segment = slash >= 0 ? path.Substring(after, slash - after) : path.Substring(after);
        return string.IsNullOrEmpty(segment) ? null : segment;
    }
}
