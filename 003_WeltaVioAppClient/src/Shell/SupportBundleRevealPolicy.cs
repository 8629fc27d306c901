/*
 * Validates support-bundle shell requests and returns null to refuse. An email target must start
 * with the fixed support mailto prefix and pass the external-link check. A reveal target must be
 * an existing drive-rooted support-bundle-*.zip, and is returned as a full path.
 */
namespace WeltaVio.App.Client.Shell;

internal static class SupportBundleRevealPolicy
{
    internal const string RevealToken = "app.support.reveal";
    internal const string EmailToken = "app.support.email";

    internal static string? ResolveEmailTarget(string? requestedUri)
    {
        if (requestedUri is null || !requestedUri.StartsWith("mailto:support@weltavio.example", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return ExternalLinkPolicy.ResolveSystemBrowserTarget(requestedUri);
    }

    internal static string? ResolveRevealTarget(string? requestedPath)
    {
        // Requires a drive letter, a colon, a slash and at least one more character, for example
        // "C:\x". Relative and UNC paths are refused before any file access.
        var hasWindowsDrivePrefix = requestedPath is not null
            && requestedPath.Length > 3
            && char.IsAsciiLetter(requestedPath[0])
            && requestedPath[1] == ':'
            && requestedPath[2] is '\\' or '/';

        if (!hasWindowsDrivePrefix
            || !Path.GetFileName(requestedPath)!.StartsWith("support-bundle-", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetExtension(requestedPath), ".zip", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(requestedPath))
        {
            return null;
        }

        return Path.GetFullPath(requestedPath!);
    }
}
