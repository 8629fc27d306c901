/*
 * Accepts only absolute http, https or mailto URIs for the system browser. It returns the
 * normalized AbsoluteUri, or null for anything else.
 */
namespace WeltaVio.App.Client.Shell;

internal static class ExternalLinkPolicy
{
    internal static string? ResolveSystemBrowserTarget(string targetUri)
    {
        if (!Uri.TryCreate(targetUri, UriKind.Absolute, out var target) ||
            target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeMailto)
        {
            return null;
        }

        return target.AbsoluteUri;
    }
}
