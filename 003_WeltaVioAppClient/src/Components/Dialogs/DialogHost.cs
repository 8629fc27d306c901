using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace WeltaVio.App.Client.Components.Dialogs;

/// <summary>
/// Reusable modal chrome. Caller supplies <see cref="IsOpen"/>,
/// <see cref="Title"/>, and a body/footer fragment. The host paints the
/// backdrop, renders the panel with a close X in its header, and forwards
/// backdrop clicks to <see cref="OnClosed"/>.
///
/// Backdrop click closes, panel click does not bubble, close X shown
/// unless <see cref="ShowCloseButton"/> is false.
/// </summary>
public class DialogHost : ComponentBase
{
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public RenderFragment? Body { get; set; }
    [Parameter] public RenderFragment? Footer { get; set; }
    [Parameter] public EventCallback OnClosed { get; set; }

    /// <summary>
    /// Required <c>data-testid</c> prefix. Generated descendants append
    /// <c>-backdrop</c>, <c>-title</c>, <c>-close</c>, <c>-body</c>,
    /// <c>-footer</c> so consumer components can target each region
    /// independently in tests.
    /// </summary>
    [Parameter, EditorRequired] public string TestId { get; set; } = "dialog";

    /// <summary>Show the close X in the panel header. Default true.</summary>
    [Parameter] public bool ShowCloseButton { get; set; } = true;

    /// <summary>
    /// When true, clicking the backdrop region (outside the panel) closes
    /// the modal. Default true.
    /// </summary>
    [Parameter] public bool CloseOnBackdropClick { get; set; } = true;

    /// <summary>
    /// Derived from TestId so the backdrop always carries the "-backdrop" suffix next to the
    /// panel's own test id.
    /// </summary>
    private string BackdropTestId => $"{TestId}-backdrop";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A closed dialog emits nothing at all, so no backdrop, panel or fragment exists in the
        // DOM and Body/Footer are not rendered while closed.
        if (!IsOpen)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-backdrop");
        builder.AddAttribute(2, "data-testid", BackdropTestId);
        // The backdrop handler runs for any click that reaches the backdrop; whether it closes is
        // decided later by CloseOnBackdropClick.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBackdropClick));

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "dialog-panel");
        builder.AddAttribute(6, "role", "dialog");
        builder.AddAttribute(7, "aria-modal", "true");
        // The panel is labelled by the title text, so an empty Title leaves the dialog without an
        // accessible name.
        builder.AddAttribute(8, "aria-label", Title);
        builder.AddAttribute(9, "data-testid", TestId);
        // Stops panel clicks from bubbling to the backdrop, otherwise any click inside the panel,
        // including on its buttons, would also run the backdrop close path.
        builder.AddEventStopPropagationAttribute(10, "onclick", true);

        builder.OpenElement(11, "header");
        builder.AddAttribute(12, "class", "dialog-header");
        builder.OpenElement(13, "h2");
        builder.AddAttribute(14, "class", "dialog-title");
        builder.AddAttribute(15, "data-testid", $"{TestId}-title");
        builder.AddContent(16, Title);
        builder.CloseElement();
        if (ShowCloseButton)
        {
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "type", "button");
            builder.AddAttribute(19, "class", "dialog-close");
            builder.AddAttribute(20, "aria-label", "Close");
            builder.AddAttribute(21, "data-testid", $"{TestId}-close");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            builder.AddMarkupContent(23, "\n    &times;\n");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Sequence numbers stay fixed whether or not the close button renders, so the diffing can
        // match the body and footer across renders.
        builder.AddMarkupContent(24, "\n\n");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "dialog-body");
        builder.AddAttribute(27, "data-testid", $"{TestId}-body");
        builder.AddContent(28, Body);
        builder.CloseElement();

        // The footer element is only emitted when a fragment is supplied; a null Footer leaves no
        // empty footer bar.
        if (Footer != null)
        {
            builder.OpenElement(29, "footer");
            builder.AddAttribute(30, "class", "dialog-footer");
            builder.AddAttribute(31, "data-testid", $"{TestId}-footer");
            builder.AddContent(32, Footer);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task OnBackdropClick()
    {
        if (CloseOnBackdropClick)
        {
            await CloseAsync();
        }
    }

    /// <summary>
    /// Shared by the close X and the backdrop; with no OnClosed delegate, closing does nothing and
    /// the dialog stays open until the caller clears IsOpen.
    /// </summary>
    private async Task CloseAsync()
    {
        if (OnClosed.HasDelegate)
        {
            await OnClosed.InvokeAsync();
        }
    }
}
