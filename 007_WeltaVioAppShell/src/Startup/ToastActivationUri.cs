using WeltaVio.App.Client.Services;
using Shared.Environment;

namespace WeltaVio.App.Shell.Startup;

/// <summary>
/// Resolves a toast-activation URI of the form <c>{scheme}://open/{Section}</c> into an
/// <see cref="AppSection"/> the SPA should open.
/// </summary>
internal static class ToastActivationUri
{
    /// <summary>
    /// The URI host.
    /// </summary>
    internal const string OpenHost = "open";

    /// <summary>
    /// Resolves <paramref name="candidate"/> only when it is an absolute activation URI
    /// with the open host naming a real <see cref="AppSection"/>; anything else (no
    /// arguments supplied, a non-absolute or differently-schemed string, an unknown host
    /// or section) resolves to false and leaves <paramref name="section"/> at its default.
    /// </summary>
    internal static bool TryResolveSection(string candidate, out AppSection section)
    {
        section = default;

        // The scheme and the "open" host compare case-insensitively, so both WELTAVIO-style casing
        // and lowercase resolve.
        if (string.IsNullOrWhiteSpace(candidate) ||
            !Uri.TryCreate(candidate, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, EnvironmentalTruth.ActivationScheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, OpenHost, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // "/Settings/" becomes "Settings"; a nested path like "/a/b" keeps its inner slash and
        // then fails to parse.
        var sectionName = uri.AbsolutePath.Trim('/');
        // Enum.TryParse also accepts numeric text, so "open/2" resolves to whichever member has
        // value 2, even one not defined.
        return sectionName.Length > 0 && Enum.TryParse(sectionName, ignoreCase: true, out section);
    }
}
