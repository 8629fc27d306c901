/*
 * Offers two buttons that turn the browser's current text selection into a manual redaction
 * request, one for this occurrence and one for every occurrence. A click reads the selection
 * through ReadSelectionOverride when it is set, and otherwise through JS interop. It then
 * normalizes the span, builds a ManualRedactionRequest, validates it locally and sends it through
 * Client. A rejection at any local step becomes _lastError, which the render shows as an alert.
 * After sending, the scope decides the notification: EveryOccurrence raises PromotedToAutoRedact,
 * and ThisOccurrence raises MarkAdded with the created mark.
 */
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Services.Redaction;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Components.Redaction;

/// <summary>
/// Manual-redact affordance. Reads the current browser viewport selection
/// via JS interop, then posts a request to the server. The server is the
/// authority on whether the span is valid; we keep the component dumb.
/// Failures surface as a status string.
/// </summary>
public class ManualRedact : ComponentBase
{
    /// <summary>Shape returned by the JS interop helper.</summary>
    public sealed record BrowserSelection(string MessageId, int Start, int Length, string Text, string? Body = null);

    /// <summary>
    /// Optional test/host hook that provides the current browser selection.
    /// Production leaves this null and uses the JS interop provider; tests can
    /// inject an empty/invalid 0+0 selection without launching a browser.
    /// </summary>
    [Parameter] public Func<Task<BrowserSelection?>>? ReadSelectionOverride { get; set; }
    [Parameter, EditorRequired] public IRedactionClient Client { get; set; } = default!;
    [Parameter, EditorRequired] public string ChatId { get; set; } = string.Empty;
    [Parameter, EditorRequired] public string ViewId { get; set; } = string.Empty;
    [Parameter] public EventCallback<RedactionMarkDto?> MarkAdded { get; set; }
    [Parameter] public EventCallback PromotedToAutoRedact { get; set; }
    [Inject] private IJSRuntime Js { get; set; } = default!;

    /// <summary>
    /// Null means no alert is rendered; RedactSelectionAsync sets it, and it appears once the click
    /// handler finishes, because callbacks made with EventCallback.Factory re-render this
    /// component.
    /// </summary>
    private string? _lastError;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "redaction-manual-redact");
        builder.AddAttribute(2, "data-testid", "redaction-manual-redact");

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "redaction-manual-this");
        builder.AddAttribute(6, "data-testid", "redaction-manual-this");
        // Both buttons share one handler and differ only in the scope they pass.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
            this, () => RedactSelectionAsync(RedactionOccurrenceScope.ThisOccurrence)));
        builder.AddMarkupContent(8, "\r\n        Redact selection\r\n    ");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n    ");

        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "redaction-manual-every");
        builder.AddAttribute(13, "data-testid", "redaction-manual-every");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
            this, () => RedactSelectionAsync(RedactionOccurrenceScope.EveryOccurrence)));
        builder.AddMarkupContent(15, "\r\n        Redact every occurrence\r\n    ");
        builder.CloseElement();

        if (_lastError is not null)
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "redaction-manual-error");
            builder.AddAttribute(18, "role", "alert");
            builder.AddContent(19, _lastError);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private async Task RedactSelectionAsync(RedactionOccurrenceScope scope)
    {
        // Cleared first so that a message from an earlier attempt does not stay on screen after a
        // later attempt succeeds.
        _lastError = null;
        var selection = await ReadSelectionAsync();
        // A null result or an empty MessageId is rejected before any normalizing or network work.
        if (selection is null || string.IsNullOrEmpty(selection.MessageId))
        {
            _lastError = "Select text within a single message to redact.";
            return;
        }
        // The span is checked against the full message Body when the helper supplied one, falling
        // back to the selected Text itself; from here on, the normalized Start, Length and Text
        // replace the raw ones.
        var normalized = RedactionSelectionNormalizer.Normalize(selection.Body ?? selection.Text, selection.Start, selection.Length, selection.Text);
        if (!normalized.Accepted)
        {
            _lastError = normalized.RejectionReason;
            return;
        }
        // The selected text is sent only for EveryOccurrence; ThisOccurrence requests carry just
        // the offsets and a null text.
        var request = new ManualRedactionRequest(
            ChatId,
            selection.MessageId,
            ViewId,
            normalized.Start,
            normalized.Length,
            scope,
            scope == RedactionOccurrenceScope.EveryOccurrence ? normalized.Text : null);
        RedactionMarkDto? created;
        try
        {
            // Local validation reports problems by throwing ArgumentException; its message becomes
            // the alert and the request is never sent.
            RedactionSpanValidation.Validate(request);
        }
        catch (ArgumentException ex)
        {
            _lastError = ex.Message;
            return;
        }
        created = await Client.AddManualRedactionAsync(request);
        // EveryOccurrence raises PromotedToAutoRedact even when the client returns null, while
        // ThisOccurrence reports a mark only when one was created.
        if (scope == RedactionOccurrenceScope.EveryOccurrence)
        {
            await PromotedToAutoRedact.InvokeAsync();
        }
        else if (created is not null)
        {
            await MarkAdded.InvokeAsync(created);
        }
    }

    private async Task<BrowserSelection?> ReadSelectionAsync()
    {
        // When set, the override fully replaces the JS call.
        if (ReadSelectionOverride is not null)
        {
            return await ReadSelectionOverride();
        }
        return await Js.InvokeAsync<BrowserSelection?>("weltavioReadRedactionSelection");
    }
}
