using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Services;

namespace WeltaVio.App.Client.Components;

/// <summary>
/// A horizontal date header rendered in the message stream — Today / Yesterday
/// / a full date — drawn above the first bubble of a calendar day.
///
/// Purely a relative-aware label; it carries no message content, so it never
/// goes through the bubble/markdown pipeline. The caller decides whether to
/// render it and passes an already-resolved <see cref="DateTime"/>.
/// </summary>
public class DateDivider : ComponentBase
{
    /// <summary>Local calendar date this divider labels.</summary>
    [Parameter, EditorRequired] public DateTime Date { get; set; }

    /// <summary>
    /// Why this divider is present. Does not affect the label.
    /// </summary>
    [Parameter] public DateDividerReason Reason { get; set; }

    /// <summary>
    /// "Now" used for relative labeling. Defaulted from
    /// <see cref="DateTime.Now"/>; overridable by tests for determinism.
    /// </summary>
    [Parameter] public DateTime? Now { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "date-divider");
        builder.AddAttribute(2, "data-testid", "date-divider");
        builder.AddAttribute(3, "role", "separator");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "date-divider-label");
        builder.AddContent(6, Label);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Resolves the label: Today / Yesterday / a full date.
    /// </summary>
    private string Label =>
        FormatLabel(Date, Now ?? DateTime.Now);

    private static string FormatLabel(DateTime date, DateTime now)
    {
        // Compares calendar dates, not elapsed time, so 23:59 yesterday against 00:01 today gives
        // 1. A Date in the future gives a negative count and falls through to the full date.
        var days = (now.Date - date.Date).Days;
        // The full date uses the current culture for day and month names, for example "Tuesday,
        // Mar 4, 2025".
        return days switch
        {
            0 => "Today",
            1 => "Yesterday",
            _ => date.ToString("dddd, MMM d, yyyy"),
        };
    }
}
