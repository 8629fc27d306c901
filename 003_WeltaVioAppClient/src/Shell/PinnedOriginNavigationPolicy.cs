/*
 * Decides whether the shell may navigate to a URI. The app virtual scheme is allowed, as is the
 * exact scheme, host and port of the absolute origin given at construction. Blank, relative and
 * all other URIs are cancelled.
 */
namespace WeltaVio.App.Client.Shell;

internal sealed class PinnedOriginNavigationPolicy
{
    internal const string AppVirtualScheme = "app";

    private readonly Uri _pinnedOrigin;

    internal PinnedOriginNavigationPolicy(Uri pinnedOrigin)
    {
        _pinnedOrigin = pinnedOrigin
            ?? throw new ArgumentNullException(nameof(pinnedOrigin));
        if (!_pinnedOrigin.IsAbsoluteUri)
        {
            throw new ArgumentException(
                "The pinned origin must be an absolute URI.",
                nameof(pinnedOrigin));
        }
    }

    internal NavigationDecision Evaluate(string targetUri)
    {
        if (string.IsNullOrWhiteSpace(targetUri) ||
            !Uri.TryCreate(targetUri, UriKind.Absolute, out var target))
        {
            return NavigationDecision.Cancel;
        }

        if (string.Equals(target.Scheme, AppVirtualScheme, StringComparison.OrdinalIgnoreCase))
        {
            return NavigationDecision.Allow;
        }

        if (string.Equals(target.Scheme, _pinnedOrigin.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(target.Host, _pinnedOrigin.Host, StringComparison.OrdinalIgnoreCase)
            && target.Port == _pinnedOrigin.Port)
        {
            return NavigationDecision.Allow;
        }

        return NavigationDecision.Cancel;
    }
}
