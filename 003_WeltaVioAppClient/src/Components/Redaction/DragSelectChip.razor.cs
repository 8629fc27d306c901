/*
 * Shows a two-button chip for a drag-selected span of text and hands the chosen action back to the
 * parent, storing nothing itself. The chip renders only while IsVisible is true and SelectedText
 * is non-empty. Each render places it through CSS variables built from AnchorX and AnchorY.
 * OnAfterRenderAsync then asks a JS helper to position the captured element, but only when the
 * anchor differs from the last one sent. Either button first raises its redaction callback with
 * the selected text and then raises OnDismissed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Services.Redaction;

namespace WeltaVio.App.Client.Components.Redaction;

/// <summary>
/// Inline rectangular chip that appears at the end of a <c>pointerup</c>
/// drag-selection. Two button labels:
/// “Redact this selection” and “Redact every occurrence of '…'”.
/// The chip itself never persists anything — the parent listens for
/// <see cref="OnRedactSelection"/> and
/// <see cref="OnRedactEveryOccurrence"/>.
/// </summary>
public class DragSelectChip : ComponentBase
{
    [Parameter] public bool IsVisible { get; set; }
    [Parameter] public string? SelectedText { get; set; }
    [Parameter] public double AnchorX { get; set; }
    [Parameter] public double AnchorY { get; set; }
    [Parameter] public EventCallback<string> OnRedactSelection { get; set; }
    [Parameter] public EventCallback<string> OnRedactEveryOccurrence { get; set; }
    [Parameter] public EventCallback OnDismissed { get; set; }
    [Inject] private IJSRuntime Js { get; set; } = default!;

    /// <summary>
    /// Formats with the invariant culture so the decimal separator is always a dot, and "0.##"
    /// keeps at most two decimals; for example AnchorX 12.5 and AnchorY 40 give
    /// "--chip-x:12.5px;--chip-y:40px".
    /// </summary>
    private string PositionStyle =>
        string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"--chip-x:{AnchorX:0.##}px;--chip-y:{AnchorY:0.##}px");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Rendering nothing here also means no element reference is captured; OnAfterRenderAsync
        // applies the same test, so it never calls JS for a chip that is not on the page.
        if (!IsVisible || string.IsNullOrEmpty(SelectedText))
        {
            return;
        }
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "redaction-drag-select-chip");
        builder.AddAttribute(2, "data-testid", "redaction-drag-select-chip");
        builder.AddAttribute(3, "role", "group");
        builder.AddAttribute(4, "aria-label", "Redaction actions for the selected text");
        builder.AddAttribute(5, "style", PositionStyle);
        // Captured so that OnAfterRenderAsync, which runs after this render has reached the page,
        // can pass the live element to the JS positioning helper.
        builder.AddElementReferenceCapture(6, element => _chipElement = element);

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "btn redaction-chip-action");
        builder.AddAttribute(10, "data-testid", "redaction-chip-redact-selection");
        builder.AddAttribute(11, "aria-label", "Redact only this selection");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RedactSelectionAsync));
        builder.AddContent(13, "Redact this selection");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n        ");

        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "btn redaction-chip-action");
        builder.AddAttribute(18, "data-testid", "redaction-chip-redact-every");
        builder.AddAttribute(19, "aria-label", "Redact all occurrences of the selected text in this chat");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RedactEveryOccurrenceAsync));
        builder.AddContent(21, RedactionActionLabels.RedactEveryOccurrenceLabel(SelectedText));
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!IsVisible || string.IsNullOrEmpty(SelectedText))
        {
            // Invalidate the cache so a fresh selection at the same
            // coordinates re-fires positioning.
            _appliedX = double.NaN;
            _appliedY = double.NaN;
            return;
        }
        // Double.Equals treats NaN as equal to NaN but never as equal to a real coordinate, so the
        // NaN reset makes the first visible render always call JS; after that, a call happens only
        // when either anchor value changes.
        if (!AnchorX.Equals(_appliedX) || !AnchorY.Equals(_appliedY))
        {
            // The cache is written before the call, so if the call throws, the same anchor is not
            // tried again until it changes or the chip is hidden.
            _appliedX = AnchorX;
            _appliedY = AnchorY;
            try
            {
                await Js.InvokeVoidAsync(
                    "weltavioPositionRedactionChip", _chipElement, AnchorX, AnchorY);
            }
            catch (Microsoft.JSInterop.JSException)
            {
                // Provider unavailable / page tearing down — chip is still
                // visible at its anchor coords via PositionStyle.
            }
            catch (InvalidOperationException)
            {
                // Circuit disconnected mid-call.
            }
        }
    }

    private double _appliedX = double.NaN;
    private double _appliedY = double.NaN;
    private ElementReference _chipElement;

    /// <summary>
    /// Re-checks SelectedText at click time, and awaits the redaction callback before OnDismissed
    /// so the parent receives the text before it is told to hide the chip.
    /// </summary>
    private async Task RedactSelectionAsync()
    {
        if (string.IsNullOrEmpty(SelectedText))
        {
            return;
        }
        await OnRedactSelection.InvokeAsync(SelectedText);
        await OnDismissed.InvokeAsync();
    }

    /// <summary>
    /// Same guard and ordering as RedactSelectionAsync, but the text goes to
    /// OnRedactEveryOccurrence.
    /// </summary>
    private async Task RedactEveryOccurrenceAsync()
    {
        if (string.IsNullOrEmpty(SelectedText))
        {
            return;
        }
        await OnRedactEveryOccurrence.InvokeAsync(SelectedText);
        await OnDismissed.InvokeAsync();
    }
}
