/*
 * Renders a two-button confirm/cancel prompt by passing its parameters into DialogHost and
 * supplying the message paragraph and the button row as Body and Footer fragments. The component
 * holds no state of its own: IsOpen comes from the parent, every way out (Cancel button, header X,
 * and backdrop when allowed) ends in CancelAsync, and only the confirm button reaches
 * ConfirmAsync. Neither handler hides the dialog, so the parent must set IsOpen to false in its
 * callbacks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace WeltaVio.App.Client.Components.Dialogs;

/// <summary>
/// Confirm/cancel modal built on <see cref="DialogHost"/>. Designed for
/// "are you sure?" prompts such as exception-rule removal and unhiding a
/// message. The host's X close button forwards to <see cref="OnCancelled"/>,
/// as does a backdrop click unless the prompt is destructive; the confirm
/// button forwards to <see cref="OnConfirmed"/>.
/// </summary>
public class ConfirmDialog : ComponentBase
{
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public string Message { get; set; } = "";
    [Parameter] public string ConfirmLabel { get; set; } = "Confirm";
    [Parameter] public string CancelLabel { get; set; } = "Cancel";
    [Parameter] public bool IsDestructive { get; set; }
    [Parameter] public EventCallback OnConfirmed { get; set; }
    [Parameter] public EventCallback OnCancelled { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DialogHost>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "Title", Title);
        builder.AddComponentParameter(3, "TestId", "confirm-dialog");
        builder.AddComponentParameter(4, "ShowCloseButton", true);
        // Destructive prompts turn off backdrop dismissal, so a stray click outside the panel
        // cannot cancel them; the X and the Cancel button still can.
        builder.AddComponentParameter(5, "CloseOnBackdropClick", !IsDestructive);
        // DialogHost raises OnClosed for both its X button and allowed backdrop clicks, so routing
        // it to CancelAsync makes those the same as pressing Cancel.
        builder.AddComponentParameter(6, "OnClosed", EventCallback.Factory.Create(this, CancelAsync));
        builder.AddAttribute(7, "Body", (RenderFragment)(body =>
        {
            body.OpenElement(8, "p");
            body.AddAttribute(9, "class", "confirm-dialog-message");
            body.AddAttribute(10, "data-testid", "confirm-dialog-message");
            body.AddContent(11, Message);
            body.CloseElement();
        }));
        builder.AddAttribute(12, "Footer", (RenderFragment)(footer =>
        {
            footer.OpenElement(13, "button");
            footer.AddAttribute(14, "type", "button");
            footer.AddAttribute(15, "class", "btn btn-secondary confirm-dialog-cancel");
            footer.AddAttribute(16, "data-testid", "confirm-dialog-cancel");
            footer.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
            footer.AddContent(18, CancelLabel);
            footer.CloseElement();

            footer.AddMarkupContent(19, "\n");

            // For a destructive prompt the class becomes "btn btn-danger confirm-dialog-confirm
            // confirm-dialog-confirm-destructive"; otherwise the null second class interpolates as
            // empty, giving "btn btn-primary confirm-dialog-confirm ".
            var variantClass = IsDestructive ? "btn-danger" : "btn-primary";
            var destructiveClass = IsDestructive ? "confirm-dialog-confirm-destructive" : null;
            footer.OpenElement(20, "button");
            footer.AddAttribute(21, "type", "button");
            footer.AddAttribute(22, "class", $"btn {variantClass} confirm-dialog-confirm {destructiveClass}");
            footer.AddAttribute(23, "data-testid", "confirm-dialog-confirm");
            footer.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
            footer.AddContent(25, ConfirmLabel);
            footer.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Skips the call when no handler was bound, and never changes IsOpen itself.
    /// </summary>
    private async Task ConfirmAsync()
    {
        if (OnConfirmed.HasDelegate)
        {
            await OnConfirmed.InvokeAsync();
        }
    }

    private async Task CancelAsync()
    {
        if (OnCancelled.HasDelegate)
        {
            await OnCancelled.InvokeAsync();
        }
    }
}
