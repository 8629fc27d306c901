using Microsoft.JSInterop;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Announces that the loaded surface is ready to receive shell instructions. The shell defers navigation until it
/// receives this, so a command sent while the page is still loading is not lost. The call is a silent no-op when
/// this page is not the shell webview.
/// </summary>
internal static class ShellReadinessNotifier
{
    /// <summary>App→shell token announcing the surface is ready.</summary>
    public const string ReadyToken = "app.ready";

    /// <summary>
    /// Posts the readiness token to the shell host. A no-op outside the shell webview, so the standalone service UI is unaffected.
    /// </summary>
    public static async Task AnnounceReadyAsync(IJSRuntime js)
    {
        // Callers should await this only after their subscriptions are in place, because the shell
        // starts sending commands once it sees ready.
        try
        {
            await js.InvokeVoidAsync("weltavioShellInterop.postToShell", ReadyToken);
        }
        catch (JSException)
        {
            // This page is the service's own web UI, not the shell webview: there is no receiving host to hand ready to.
        }
        catch (InvalidOperationException)
        {
            // The JS runtime is unavailable (pre-prerender); nothing to announce.
        }
    }
}
