using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace WeltaVio.App.Client.Components.Redaction;

/// <summary>
/// Redaction primary content host. It intentionally owns no redaction state: callers pass
/// existing overview, search, preview, and diagnostics fragments/components. The optional
/// <see cref="Position"/> and distinct <see cref="Panel"/> slot are retained only so the
/// already-built host primitive can be exercised without claiming an active dock rail.
/// </summary>
public class RedactionDockLayout : ComponentBase
{
    /// <summary>
    /// Hosts the given content plus an optional side panel. It holds no redaction state of its own.
    /// </summary>
    [Parameter, EditorRequired] public RenderFragment Content { get; set; } = default!;
    [Parameter] public RenderFragment? Panel { get; set; }
    [Parameter] public bool HasPanel { get; set; }
    [Parameter] public RedactionPanelPosition Position { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The position name is lower-cased into the class, for example "redaction-dock-right".
        // When HasPanel is false the trailing null adds only a trailing space.
        builder.AddAttribute(1, "class",
            "redaction-dock redaction-dock-" + Position.ToString().ToLowerInvariant() + " " + (HasPanel ? "redaction-dock-open" : null));
        builder.AddAttribute(2, "data-testid", "redaction-dock");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "redaction-dock-content");
        builder.AddAttribute(5, "data-testid", "redaction-dock-content");
        builder.AddContent(6, Content);
        builder.CloseElement();

        // HasPanel alone decides whether the slot renders. A Panel fragment with HasPanel false is
        // never shown, and HasPanel true with a null Panel renders an empty slot.
        if (HasPanel)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "redaction-dock-slot");
            builder.AddAttribute(9, "data-testid", "redaction-dock-slot");
            builder.AddContent(10, Panel);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
