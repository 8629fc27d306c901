/*
 * Renders the export canvas only while IsOpen is true, moves keyboard focus into it after each
 * closed-to-open change, and reports Escape presses through OnDismissed. Opening is detected in
 * OnParametersSet by comparing with the previous IsOpen, and the focus call waits for
 * OnAfterRenderAsync, when the element reference has been captured. Closing stays with the parent,
 * since Escape only raises the callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// Host surface for an export canvas: renders only while open, moves focus into the canvas
/// when it opens, and reports dismissal on Escape.
/// </summary>
public class ExportCanvasHost : ComponentBase
{
    private ElementReference _canvasRoot;
    private bool _focusPending;
    private bool _wasOpen;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Parameter]
    public bool IsOpen { get; set; }

    [Parameter]
    public EventCallback OnDismissed { get; set; }

    [Parameter]
    [EditorRequired]
    public string CanvasTestId { get; set; } = "export-canvas";

    [Parameter]
    public string AriaLabel { get; set; } = "Export";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsOpen)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-canvas");
        builder.AddAttribute(2, "data-testid", CanvasTestId);
        // A tabindex of -1 lets the div take focus from script without joining the tab order.
        builder.AddAttribute(3, "tabindex", "-1");
        builder.AddAttribute(4, "aria-label", AriaLabel);
        builder.AddAttribute(5, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        builder.AddElementReferenceCapture(6, value => _canvasRoot = value);
        builder.AddContent(7, ChildContent);
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        if (IsOpen)
        {
            // Becomes true on a closed-to-open change and stays true until a render consumes it,
            // so another parameter update before that render can't drop it.
            _focusPending = _focusPending || !_wasOpen;
        }

        _wasOpen = IsOpen;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_focusPending || !IsOpen)
        {
            return;
        }

        // Cleared before focusing so a failed attempt isn't retried on every later render.
        _focusPending = false;
        try
        {
            // Any failure to focus is ignored, leaving the canvas open without focus.
            await _canvasRoot.FocusAsync();
        }
        catch (Exception)
        {
        }
    }

    private async Task OnKeyDownAsync(KeyboardEventArgs e)
    {
        // Only Escape raises OnDismissed; IsOpen isn't changed here, so the parent has to close
        // the canvas.
        if (e.Key == "Escape")
        {
            await OnDismissed.InvokeAsync();
        }
    }
}
