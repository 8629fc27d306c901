/*
 * Wraps ConfirmDialog as a destructive prompt, so backdrop clicks do not cancel, with a fixed
 * title and fixed button labels and a message built from Pattern. When IsOpen is set and
 * OtherViews is non-empty, it also emits a note naming those views; this paragraph is a sibling
 * rendered after ConfirmDialog, not part of its panel body.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace WeltaVio.App.Client.Components.Dialogs;

/// <summary>
/// Confirmation dialog for exception-rule removal. Built on
/// <see cref="ConfirmDialog"/> and shows a "Remove this rule?" prompt plus a note
/// listing the other views that retain the rule when there are any.
/// </summary>
public class RemoveRuleConfirmation : ComponentBase
{
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public string? Pattern { get; set; }
    [Parameter] public IReadOnlyList<string> OtherViews { get; set; } = Array.Empty<string>();
    [Parameter] public EventCallback OnConfirmed { get; set; }
    [Parameter] public EventCallback OnCancelled { get; set; }

    /// <summary>
    /// A null Pattern interpolates as empty, giving a message with empty quotes.
    /// </summary>
    private string BodyText =>
        $"Remove the rule masking \"{Pattern}\" in this view.";

    private bool HasOtherViews => OtherViews.Count > 0;

    /// <summary>
    /// For example ["Print", "Archive"] yields "Print, Archive", shown as "Other views (Print,
    /// Archive) keep this rule."
    /// </summary>
    private string OtherViewsJoined => string.Join(", ", OtherViews);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConfirmDialog>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "Title", "Remove this rule?");
        builder.AddComponentParameter(3, "Message", BodyText);
        builder.AddComponentParameter(4, "ConfirmLabel", "Remove rule");
        builder.AddComponentParameter(5, "CancelLabel", "Cancel");
        builder.AddComponentParameter(6, "IsDestructive", true);
        builder.AddComponentParameter(7, "OnConfirmed", EventCallback.Factory.Create(this, OnConfirmed));
        builder.AddComponentParameter(8, "OnCancelled", EventCallback.Factory.Create(this, OnCancelled));
        builder.CloseComponent();

        // Checking IsOpen keeps the note hidden whenever the dialog itself renders nothing.
        if (IsOpen && HasOtherViews)
        {
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "remove-rule-other-views");
            builder.AddAttribute(11, "data-testid", "remove-rule-other-views");
            builder.AddMarkupContent(12, "\nOther views (");
            builder.AddContent(13, OtherViewsJoined);
            builder.AddMarkupContent(14, ") keep this rule.\n");
            builder.CloseElement();
        }
    }
}
