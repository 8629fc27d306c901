using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Components.Entitlement;
using WeltaVio.App.Client.Services.Entitlement;

namespace WeltaVio.App.Client.Components.Banners;

/// <summary>
/// Slim dismissible chip surfaced above the message panel when exactly one
/// available message is selected and the user is on the Free tier. Invitation
/// voice ("get Complete to redact for court-ready exports"), not alarm — the
/// user is making a positive selection, so the moment is welcoming.
///
/// The chip's visibility is owned by the parent; this component
/// renders only when the parent passes <see cref="IsVisible"/> true. Dismissal
/// notifies the parent so it can stop rendering until the next single-select.
/// </summary>
public class FreeUpsellChip : ComponentBase
{
    [Inject] private IEntitlementService Entitlement { get; set; } = null!;

    /// <summary>Whether the chip is currently visible. Parent-controlled.</summary>
    [Parameter] public bool IsVisible { get; set; }

    /// <summary>
    /// Optional one-line preview of the single selected message, shown beside the
    /// invitation. Confirms the prompt targets what the user selected. Empty omits
    /// the snippet.
    /// </summary>
    [Parameter] public string? SelectedText { get; set; }

    /// <summary>Fires when the user clicks the X. Parent should drop its visibility flag.</summary>
    [Parameter] public EventCallback OnDismissed { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Both conditions must hold: a parent that leaves IsVisible true still gets nothing once
        // the user is no longer Free.
        if (!IsVisible || !Entitlement.IsFree)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "free-upsell-chip");
        builder.AddAttribute(2, "data-testid", "free-upsell-chip");
        builder.AddAttribute(3, "role", "dialog");

        // Null and empty both omit the quoted snippet, so the parent can pass either when no
        // preview text exists.
        if (!string.IsNullOrEmpty(SelectedText))
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "free-upsell-chip-selection");
            builder.AddContent(6, "“");
            builder.AddContent(7, SelectedText);
            builder.AddContent(8, "”");
            builder.CloseElement();
        }

        builder.OpenComponent<SubscriptionLink>(9);
        builder.AddComponentParameter(10, "CssClass", "free-upsell-chip-cta");
        // ChildContent is passed as a RenderFragment so SubscriptionLink owns the link markup and
        // target while this chip supplies only the wording.
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(12, "Get Complete to redact for court-ready exports");
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(13, "\r\n        ");

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "free-upsell-chip-dismiss");
        builder.AddAttribute(17, "data-testid", "free-upsell-chip-dismiss");
        builder.AddAttribute(18, "aria-label", "Dismiss");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissAsync));
        builder.AddMarkupContent(20, "\r\n            &times;\r\n        ");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Dismissal only notifies; the chip stays rendered until the parent sets IsVisible to false.
    /// </summary>
    private async Task DismissAsync()
    {
        if (OnDismissed.HasDelegate)
        {
            await OnDismissed.InvokeAsync();
        }
    }
}
