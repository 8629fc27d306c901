using Microsoft.JSInterop;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Asks the stub-shell host to exit by sending an <c>app.exit</c> message to the shell webview.
/// </summary>
internal static class ShellExitNotifier
{
    /// <summary>The app→shell token asking the host to exit outright.</summary>
    public const string ExitToken = "app.exit";

    /// <summary>
    /// Sends the exit request to the shell host. The call is a silent no-op when this page is the plain service web UI
    /// rather than the shell webview, so the service's own "Shut down WeltaVio" action is unaffected.
    /// </summary>
    public static async Task RequestExitAsync(IJSRuntime js)
    {
        // Only the two host-absent failures are caught. Any other exception still reaches the
        // caller.
        try
        {
            await js.InvokeVoidAsync("weltavioShellInterop.postToShell", ExitToken);
        }
        catch (JSException)
        {
            // This page is the service's own web UI, not the shell webview: there is no receiving host and nothing to exit.
        }
        catch (InvalidOperationException)
        {
            // The JS runtime is unavailable (pre-prerender); nothing to exit.
        }
    }
}
