/*
 * Renders one button that switches the read view between Redacted and Unredacted, showing the
 * current mode in its CSS class, aria-pressed value and label, and reporting each flip through
 * ModeChanged so a parent can bind Mode two-way.
 */
using Microsoft.AspNetCore.Components;
using System.Threading.Tasks;
using WeltaVio.App.Client.Services.Redaction;

namespace WeltaVio.App.Client.Components.Redaction;

/// <summary>
/// Redacted ↔ Unredacted read-side toggle. This is purely a client-side render switch: flipping it
/// reports the new mode to the parent and never mutates source or sends anything.
/// </summary>
public class RedactionToggle : ComponentBase
{
    [Parameter] public RedactionRenderMode Mode { get; set; } = RedactionRenderMode.Redacted;
    [Parameter] public EventCallback<RedactionRenderMode> ModeChanged { get; set; }

    private async Task ToggleAsync()
    {
        // Mode is flipped locally first, so the button shows the new state even when no parent
        // handles ModeChanged; a bound parent's next parameter set overrides it.
        Mode = Mode == RedactionRenderMode.Redacted
            ? RedactionRenderMode.Unredacted
            : RedactionRenderMode.Redacted;
        await ModeChanged.InvokeAsync(Mode);
    }
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "redaction-toggle");
        __builder.AddAttribute(2, "data-testid", "redaction-toggle");
        __builder.OpenElement(3, "button");
        __builder.AddAttribute(4, "type", "button");
        __builder.AddAttribute(5, "class", "redaction-toggle-button " + (Mode == RedactionRenderMode.Redacted ? "is-redacted" : "is-unredacted"));
        // Pressed means Redacted, the default mode.
        __builder.AddAttribute(6, "aria-pressed", Mode == RedactionRenderMode.Redacted ? "true" : "false");
        __builder.AddAttribute(7, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ToggleAsync));
        __builder.AddContent(8, Mode == RedactionRenderMode.Redacted ? "Redacted" : "Unredacted");
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
