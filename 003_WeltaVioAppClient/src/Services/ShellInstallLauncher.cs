using Microsoft.JSInterop;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Asks the hosting shell to launch the downloaded update installer. <c>app.update.launchInstall</c> carries the
/// installer's local URI; without a shell host the app can neither launch the installer nor give the person any way to
/// install the update, so callers in that case surface a manual-install prompt. There is no ack from the shell — a
/// failed launch is reported back by the shell via
/// <see cref="ShellCommandReceiver.InstallLaunchFailedToken"/> and rendered as an error toast.
/// </summary>
internal static class ShellInstallLauncher
{
    /// <summary>The app→shell token asking the host to launch the downloaded installer.</summary>
    public const string LaunchInstallToken = "app.update.launchInstall";

    /// <summary>
    /// The fixed message rendered when the hosting shell reports it could not launch the installer. It names the installer
    /// and offers the manual-install fallback.
    /// </summary>
    internal const string LaunchFailedMessage =
        "Couldn't start the update installer. Try again, or download the latest version from downloads.example.";

    /// <summary>
    /// Sends <c>app.update.launchInstall:&lt;InstallUri&gt;</c> to the shell host. Returns <c>false</c> when there is no
    /// hosting shell to hand the handoff to, so the caller can surface the manual-install prompt rather than the success
    /// toast that would otherwise mistake a dropped message for a launched installer.
    /// </summary>
    /// <param name="js">JS runtime for the parent-frame post.</param>
    /// <param name="installUri">Local URI the shell launches the installer from; null or empty is a no-op returning false.</param>
    public static async Task<bool> RequestLaunchAsync(IJSRuntime js, string? installUri)
    {
        // Whitespace-only URIs count as missing as well, so a blank URI returns false without
        // posting anything.
        if (string.IsNullOrWhiteSpace(installUri))
        {
            return false;
        }

        try
        {
            // The URI is appended after the first colon without escaping, so the shell treats
            // everything after the token's colon as the URI.
            await js.InvokeVoidAsync("weltavioShellInterop.postToShell", $"{LaunchInstallToken}:{installUri}");
            // True only means the post reached a receiver. Success of the launch is never known
            // here, and a failure arrives later as InstallLaunchFailedToken.
            return true;
        }
        catch (JSException)
        {
            // This page is the plain service web UI, not the shell webview: there is no receiving host and no installer to launch.
            return false;
        }
        catch (InvalidOperationException)
        {
            // The JS runtime is unavailable (pre-prerender); nothing to launch.
            return false;
        }
    }
}
