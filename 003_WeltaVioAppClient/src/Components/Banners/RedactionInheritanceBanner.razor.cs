using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Services.Entitlement;

namespace WeltaVio.App.Client.Components.Banners;

/// <summary>
/// Non-blocking notice above the message list that tells the user how many
/// inherited redactions apply in the current view.
/// Renders nothing when the inherited count is zero or redaction is locked.
/// </summary>
public class RedactionInheritanceBanner : ComponentBase
{
    [Inject] private IEntitlementService Entitlement { get; set; } = null!;

    /// <summary>How many inherited redactions apply in this view.</summary>
    [Parameter, EditorRequired] public int InheritedCount { get; set; }

    /// <summary>Optional human label of the page the redactions came from (e.g. "My annual export").</summary>
    [Parameter] public string? SourceViewName { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Zero or negative counts render nothing, as does a locked redaction tier even when
        // inherited redactions exist.
        if (!Entitlement.RedactionEnabled || InheritedCount <= 0)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "redaction-inheritance-banner");
        builder.AddAttribute(2, "data-testid", "redaction-inheritance-banner");
        builder.AddAttribute(3, "role", "note");

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "redaction-inheritance-text");
        builder.AddContent(6, InheritedCount);
        builder.AddContent(7, " inherited ");
        builder.AddContent(8, InheritedCount == 1 ? "redaction" : "redactions");
        // Without a source name the sentence reads "2 inherited redactions apply in this view."
        if (!string.IsNullOrEmpty(SourceViewName))
        {
            builder.AddContent(9, " from ");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "redaction-inheritance-source");
            builder.AddContent(12, "“");
            builder.AddContent(13, SourceViewName);
            builder.AddContent(14, "”");
            builder.CloseElement();
        }
        builder.AddMarkupContent(15, "            apply in this view.\r\n        ");
        builder.CloseElement();

        builder.CloseElement();
    }
}
