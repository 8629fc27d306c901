using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace WeltaVio.App.Client.Components.Dialogs;

/// <summary>
/// Non-destructive confirmation before restoring a hidden message to exports.
/// Backdrop click and the close X both forward to
/// <see cref="OnCancelled"/>; the confirm button forwards to
/// <see cref="OnConfirmed"/>.
/// </summary>
public class UnhideConfirmation : ComponentBase
{
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Body { get; set; }
    [Parameter] public string ConfirmButtonText { get; set; } = "Show again";
    [Parameter] public EventCallback OnConfirmed { get; set; }
    [Parameter] public EventCallback OnCancelled { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Title and Body are passed through as they are; ConfirmDialog declares them as non-null
        // strings but null reaches it unchanged.
        builder.OpenComponent<ConfirmDialog>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "Title", Title);
        builder.AddComponentParameter(3, "Message", Body);
        builder.AddComponentParameter(4, "ConfirmLabel", ConfirmButtonText);
        builder.AddComponentParameter(5, "CancelLabel", "Cancel");
        // Non-destructive, so a backdrop click cancels and the confirm button uses the primary
        // style.
        builder.AddComponentParameter(6, "IsDestructive", false);
        builder.AddComponentParameter(7, "OnConfirmed", EventCallback.Factory.Create(this, OnConfirmed));
        builder.AddComponentParameter(8, "OnCancelled", EventCallback.Factory.Create(this, OnCancelled));
        builder.CloseComponent();
    }
}
