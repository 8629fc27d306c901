namespace WeltaVio.App.Client.Components.Export;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;


/// <summary>
/// The export stage's context band. It shows a back control, the chat name, the
/// title, the template name and the date range. It also shows a "Free plan" tag
/// when the output was clamped.
/// </summary>
public class ExportStageContext : ComponentBase
{
    /// <summary>
    /// The chat's display name. Absent/blank hides the chat label in the back control.
    /// </summary>
    [Parameter]
    public string? ChatName { get; set; }

    /// <summary>
    /// The active template's name. Absent/blank hides it.
    /// </summary>
    [Parameter]
    public string? TemplateName { get; set; }

    /// <summary>
    /// The start of the exported range, or absent when unbounded.
    /// </summary>
    [Parameter]
    public DateTime? From { get; set; }

    /// <summary>
    /// The end of the exported range, or absent when unbounded.
    /// </summary>
    [Parameter]
    public DateTime? To { get; set; }

    /// <summary>
    /// Whether the output was clamped by the plan. Drives the "Free plan" tag.
    /// </summary>
    [Parameter]
    public bool IsClamped { get; set; }

    /// <summary>
    /// Fires when the user clicks the back control.
    /// </summary>
    [Parameter]
    public EventCallback OnBack { get; set; }

    /// <summary>
    /// The label shown after the back control. Defaults to "Export".
    /// </summary>
    [Parameter]
    public string Title { get; set; } = "Export";

    /// <summary>
    /// The back control's accessible name when no chat name is known.
    /// </summary>
    [Parameter]
    public string BackLabel { get; set; } = "Back to conversation";

    /// <summary>
    /// The range text derived from <see cref="From"/> and <see cref="To"/>:
    /// both dates, an open-ended range, or "All messages".
    /// </summary>
    private string DateRangeLabel
    {
        // The four combinations of From and To are checked in this order: both, then From only,
        // then To only. Reversing the order would make a bounded range show as open-ended.
        get
        {
            if (From is { } fromDate && To is { } toDate)
            {
                // For example, 3 March 2024 to 9 April 2024 gives "3 Mar 2024 – 9 Apr 2024". Dates
                // outside the shown range are not checked, so a From later than To prints as
                // given.
                return Format(fromDate) + " – " + Format(toDate);
            }

            if (From is { } opened)
            {
                return Format(opened) + " onwards";
            }

            if (To is { } until)
            {
                return "Up to " + Format(until);
            }

            return "All messages";
        }
    }

    private static string Format(DateTime value)
    {
        // The invariant culture keeps month abbreviations in English and the output identical on
        // every client, whatever the browser locale. Only the date part is shown; the time and the
        // DateTime kind are ignored.
        return value.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The back control's accessible name and tooltip, naming the chat when known.
    /// </summary>
    private string BackAccessibleName =>
        string.IsNullOrWhiteSpace(ChatName) ? BackLabel : "Back to " + ChatName + " messages";

    /// <summary>
    /// With no OnBack delegate, InvokeAsync completes without doing anything, so the button is
    /// inert but harmless.
    /// </summary>
    private Task OnBackAsync() => OnBack.InvokeAsync();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-stage-context");
        builder.AddAttribute(2, "data-testid", "export-stage-context");

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "export-stage-context-back");
        builder.AddAttribute(6, "data-testid", "export-canvas-back");
        builder.AddAttribute(7, "aria-label", BackAccessibleName);
        builder.AddAttribute(8, "title", BackAccessibleName);
        // The click is wrapped in an EventCallback bound to this component so that the component
        // re-renders after the host's handler finishes.
        builder.AddAttribute<MouseEventArgs>(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBackAsync));
        builder.AddMarkupContent(10, "<span class=\"export-stage-context-back-glyph\" aria-hidden=\"true\">←</span>");
        // This uses the same whitespace test as BackAccessibleName, so the visible chat label and
        // the accessible name always agree on whether a chat is named.
        if (!string.IsNullOrWhiteSpace(ChatName))
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "export-stage-context-chat");
            builder.AddAttribute(13, "data-testid", "export-stage-chat");
            builder.AddContent(14, ChatName);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n\r\n    ");

        // The separators are aria-hidden so screen readers do not read the decorative dots between
        // segments.
        builder.AddMarkupContent(16, "<span class=\"export-stage-context-sep\" aria-hidden=\"true\">·</span>\r\n    ");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "export-stage-context-title");
        builder.AddContent(19, Title);
        builder.CloseElement();

        // The separator lives inside this check, so a blank template name removes its separator
        // too and no doubled dot appears.
        if (!string.IsNullOrWhiteSpace(TemplateName))
        {
            builder.AddMarkupContent(20, "<span class=\"export-stage-context-sep\" aria-hidden=\"true\">·</span>");
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "export-stage-context-name");
            builder.AddContent(23, TemplateName);
            builder.CloseElement();
        }

        builder.AddMarkupContent(24, "<span class=\"export-stage-context-sep\" aria-hidden=\"true\">·</span>\r\n    ");
        builder.OpenElement(25, "span");
        builder.AddAttribute(26, "class", "export-stage-context-range");
        builder.AddAttribute(27, "data-testid", "export-stage-range");
        builder.AddContent(28, DateRangeLabel);
        builder.CloseElement();

        // IsClamped only toggles the tag; the range text above is shown the same way whether or
        // not the output was clamped.
        if (IsClamped)
        {
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "export-stage-context-plan");
            builder.AddAttribute(31, "data-testid", "export-stage-plan");
            builder.AddContent(32, "Free plan");
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
