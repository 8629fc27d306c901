using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace WeltaVio.App.Client.Components.Controls;

public class SegmentedControl<TValue> : ComponentBase
{
    /// <summary>
    /// Display strings for the caller's own data. Nothing is defaulted in here.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<Segment> Segments { get; set; } = Array.Empty<Segment>();

    /// <summary>
    /// The selected segment's underlying value. Two-way bound, so the control stays
    /// live as the caller changes it.
    /// </summary>
    [Parameter]
    public TValue? Value { get; set; }

    [Parameter]
    public EventCallback<TValue?> ValueChanged { get; set; }

    /// <summary>Accessible name for the whole control, e.g. "Image size".</summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "control-segmented");
        builder.AddAttribute(2, "data-testid", "control-segmented");
        builder.AddAttribute(3, "role", "tablist");
        builder.AddAttribute(4, "aria-label", AriaLabel);

        foreach (var segment in Segments)
        {
            // The default comparer is used, so reference types without value equality select only
            // the exact same instance, and a null Value matches a null segment.
            var selected = EqualityComparer<TValue>.Default.Equals(segment.Value, Value);

            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "class", "control-segment " + (selected ? "is-selected" : "is-unselected"));
            builder.AddAttribute(8, "role", "tab");
            builder.AddAttribute(9, "aria-selected", selected ? "true" : "false");
            builder.AddAttribute(10, "data-selected", selected ? "true" : "false");
            // The lambda captures each segment's own value, so every button selects its own
            // segment.
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(segment.Value)));
            builder.AddContent(12, segment.Label);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private async Task SelectAsync(TValue value)
    {
        // Clicking the segment that is already selected does nothing, and ValueChanged does not
        // fire.
        if (EqualityComparer<TValue>.Default.Equals(value, Value))
        {
            return;
        }

        // Set locally first so the selection shows at once, even if the host does not bind Value
        // back.
        Value = value;

        await ValueChanged.InvokeAsync(value);
    }

    /// <summary>
    /// A label paired with the value it selects. <typeparamref name="TValue"/> is
    /// caller-defined and never interpreted here - this control does not know whether
    /// it represents a UI mode, a timeout, a size, or anything else.
    /// </summary>
    public sealed record Segment(TValue Value, string Label);
}
