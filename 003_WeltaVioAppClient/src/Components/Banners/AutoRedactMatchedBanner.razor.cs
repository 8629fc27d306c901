using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Services.Entitlement;

namespace WeltaVio.App.Client.Components.Banners;

/// <summary>
/// Thin persistent banner in the chat header that surfaces auto-redact
/// matches waiting for an explicit confirm / dismiss. The button asks the
/// parent to open <see cref="AutoRedactReviewModal"/> so the user can settle
/// the matches. Renders nothing when redaction is locked or there
/// are no unsettled matches — the header stays clean for users who have
/// nothing outstanding.
/// </summary>
public class AutoRedactMatchedBanner : ComponentBase
{
    [Inject] private IEntitlementService Entitlement { get; set; } = null!;

    /// <summary>Count of unsettled matches. Renders nothing at zero.</summary>
    [Parameter, EditorRequired] public int UnsettledCount { get; set; }

    /// <summary>Fires when the user clicks Review — the parent opens the modal.</summary>
    [Parameter] public EventCallback OnReviewRequested { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A negative count is treated like zero, so a miscount upstream hides the banner instead
        // of rendering "-1 matches".
        if (!Entitlement.RedactionEnabled || UnsettledCount <= 0)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "autoredact-matched-banner");
        builder.AddAttribute(2, "data-testid", "autoredact-matched-banner");
        builder.AddAttribute(3, "role", "status");

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "autoredact-matched-text");
        // Count and noun are separate frames so only the number diff updates when the parent
        // passes a new count; 1 gives "match", 0 never reaches here.
        builder.AddContent(6, UnsettledCount);
        builder.AddContent(7, " auto-redact ");
        builder.AddContent(8, UnsettledCount == 1 ? "match" : "matches");
        builder.AddMarkupContent(9, " ready to review\r\n        ");
        builder.CloseElement();

        builder.AddMarkupContent(10, "\r\n        ");

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "autoredact-matched-review");
        builder.AddAttribute(14, "data-testid", "autoredact-matched-review");
        // The handler goes through EventCallback.Factory with this as receiver, so the component
        // re-renders after the parent's review flow completes.
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestReviewAsync));
        builder.AddMarkupContent(16, "\r\n            Review\r\n        ");
        builder.CloseElement();

        builder.CloseElement();
    }

    private async Task RequestReviewAsync()
    {
        // Without a bound parent callback the click is a no-op; the banner itself never opens the
        // modal.
        if (OnReviewRequested.HasDelegate)
        {
            await OnReviewRequested.InvokeAsync();
        }
    }
}
