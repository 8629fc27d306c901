using Microsoft.JSInterop;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// JS-interop clipboard surface. Copies text through
/// <c>window.weltavioTemplateEditor.copyText</c>; any interop failure reports <c>false</c>.
/// Part of assembly <c>WeltaVio.App.Client</c>.
/// </summary>
public sealed class ClipboardInterop : IClipboardInterop
{
    /// <summary>
    /// Resolved against window, so this name must match the script that the host page loads.
    /// </summary>
    private const string CopyText = "weltavioTemplateEditor.copyText";

    private readonly IJSRuntime _js;

    /// <summary>Initializes the interop over the circuit's JS runtime.</summary>
    public ClipboardInterop(IJSRuntime js)
    {
        ArgumentNullException.ThrowIfNull(js);
        _js = js;
    }

    /// <inheritdoc />
    public async ValueTask<bool> CopyTextAsync(string text)
    {
        // Only interop, disconnect, disposal and cancellation failures are turned into false; any
        // other exception still propagates to the caller.
        try
        {
            return await _js.InvokeAsync<bool>(CopyText, text);
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException
                                   or ObjectDisposedException or TaskCanceledException)
        {
            return false;
        }
    }
}
