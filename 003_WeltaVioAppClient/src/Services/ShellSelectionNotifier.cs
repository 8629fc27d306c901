using Microsoft.JSInterop;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Forwards device-selection changes to a hosting shell. Under the shell hosting model the Blazor app
/// renders inside a panel that carries its own real navigation menu and title bar, so the menu's device selector must
/// drive this app and this app must drive the menu. This app pushes "app.device.selected:&lt;udid&gt;" up to the shell
/// here whenever its active device changes or on startup for the initially restored selection; the inbound
/// "shell.device.select:&lt;udid&gt;" command (handled by <see cref="ShellCommandReceiver"/>) sets the active device,
/// which the page re-renders to follow.
/// <para>
/// Under the standard hosting model nothing inbound is possible and nothing listens, so posting is a silent no-op;
/// the shell path is additive and leaves standalone behavior untouched.
/// </para>
/// </summary>
internal sealed class ShellSelectionNotifier : IDisposable
{
    /// <summary>App→shell token announcing the app's selected device.</summary>
    public const string DeviceSelectedToken = "app.device.selected";

    /// <summary>
    /// The global the shell defines to receive an app message. It takes a single string: the app builds the whole
    /// <c>app.device.selected:&lt;udid&gt;</c> message itself so both platforms deliver it identically — WPF's
    /// <c>CoreWebView2.PostWebMessageAsString</c> carries one string and has no separate buffer argument, while WebKit's
    /// <c>targetDotNet.invokeMethodAsync</c> accepts one.
    /// </summary>
    internal const string PostToShellJsFunction = "weltavioShellInterop.postToShell";

    private readonly IActiveDeviceProvider _activeDeviceProvider;
    private readonly IJSRuntime _js;
    private bool _disposed;

    public ShellSelectionNotifier(IActiveDeviceProvider activeDeviceProvider, IJSRuntime js)
    {
        _activeDeviceProvider = activeDeviceProvider;
        _js = js;
    }

    /// <summary>Begins forwarding selection changes and announces the current selection once.</summary>
    public void Start()
    {
        // The handler is attached before the initial announcement, so a change that lands in
        // between is still posted.
        _activeDeviceProvider.ActiveDeviceChanged += OnActiveDeviceChanged;

        // Announce the initially restored selection once, so the shell's menu starts in step with the app.
        string? current = _activeDeviceProvider.CurrentUdid;
        if (!string.IsNullOrEmpty(current))
        {
            // Posting is fire-and-forget. PostAsync swallows the expected host-absent failures, so
            // an unobserved task carries none of them.
            _ = PostAsync(DeviceSelectedToken + ":" + current);
        }
    }

    private void OnActiveDeviceChanged(object? sender, EventArgs e)
    {
        string? current = _activeDeviceProvider.CurrentUdid;
        // A cleared selection is not sent to the shell, so the shell keeps showing its last
        // device.
        if (string.IsNullOrEmpty(current))
        {
            return;
        }

        _ = PostAsync(DeviceSelectedToken + ":" + current);
    }

    private async Task PostAsync(string message)
    {
        try
        {
            await _js.InvokeVoidAsync(PostToShellJsFunction, message);
        }
        catch (JSException)
        {
            // Not running under a shell host, or the shell does not implement the receiver.
        }
        catch (InvalidOperationException)
        {
            // The JS runtime is not yet initialized for an interactive circuit; opportunistic.
        }
    }

    public void Dispose()
    {
        // The guard makes Dispose idempotent, so a second call does not try to unsubscribe again.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _activeDeviceProvider.ActiveDeviceChanged -= OnActiveDeviceChanged;
    }
}
