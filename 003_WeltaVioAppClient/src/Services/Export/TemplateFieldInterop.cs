using Microsoft.JSInterop;

namespace WeltaVio.App.Client.Services.Export;

/// <summary>
/// JS-interop-backed insertion target for the Template Editor: inserts a chosen token at the caret of an
/// input/textarea and copies text to the clipboard. Calls degrade to null/false when JS is unavailable.
/// </summary>
public sealed class TemplateFieldInterop : ITemplateFieldInterop
{
    /// <summary>
    /// Names of browser-side functions; they must exist in the page's scripts or every call takes
    /// the fallback.
    /// </summary>
    private const string InsertAtCaret = "weltavioTemplateEditor.insertAtCaret";
    private const string CopyText = "weltavioTemplateEditor.copyText";

    private readonly IJSRuntime _js;

    /// <param name="js">The ambient JS runtime (injected).</param>
    public TemplateFieldInterop(IJSRuntime js)
    {
        ArgumentNullException.ThrowIfNull(js);
        _js = js;
    }

    /// <summary>Inserts the token at the element's caret; returns the new text, null when JS is unavailable.</summary>
    public async ValueTask<string?> InsertAtCaretAsync(string elementId, string token)
    {
        try
        {
            // Only the listed exception types give the fallback; anything else propagates to the
            // caller.
            return await _js.InvokeAsync<string?>(InsertAtCaret, elementId, token);
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or ObjectDisposedException
                                       or TaskCanceledException)
        {
            // JS unavailable (prerender / circuit torn down / module failure).
            return null;
        }
    }

    /// <summary>Copies plain text to the clipboard via the module; false when JS/clipboard is unavailable.</summary>
    public async ValueTask<bool> CopyTextAsync(string text)
    {
        try
        {
            return await _js.InvokeAsync<bool>(CopyText, text);
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException or ObjectDisposedException
                                       or TaskCanceledException)
        {
            // Clipboard unavailable.
            return false;
        }
    }
}
