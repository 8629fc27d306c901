/*
 * Passes through only absolute URIs whose scheme is ms-windows-store, compared case-insensitively.
 * The string is returned as given, and any other input yields null.
 */
namespace WeltaVio.App.Client.Shell;

internal static class InstallLaunchPolicy
{
    internal const string StoreScheme = "ms-windows-store";

    internal static string? ResolveInstallTarget(string requestedUri)
    {
        if (!Uri.TryCreate(requestedUri, UriKind.Absolute, out var target) ||
            !string.Equals(target.Scheme, StoreScheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return target.OriginalString;
    }
}
