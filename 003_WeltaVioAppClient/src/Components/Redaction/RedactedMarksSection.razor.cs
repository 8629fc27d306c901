/*
 * Lists redaction marks inside a RedactionSection with a search box, and reports "go to message"
 * and remove clicks to the parent by id. The section header gets the total row count. The body
 * shows EmptyMessage when there are no rows, and otherwise a search input bound to _search plus
 * one list item per row that passes the filter. Each keystroke updates _search and re-renders, so
 * filtering is recomputed in FilteredRows on every render while the parent's Rows list is never
 * changed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace WeltaVio.App.Client.Components.Redaction;

public class RedactedMarksSection : ComponentBase
{
    [Parameter, EditorRequired] public string Title { get; set; } = string.Empty;
    [Parameter, EditorRequired] public string CssClass { get; set; } = string.Empty;
    [Parameter, EditorRequired] public string SearchPlaceholder { get; set; } = string.Empty;
    [Parameter, EditorRequired] public string ActionLabel { get; set; } = string.Empty;
    [Parameter, EditorRequired] public string EmptyMessage { get; set; } = string.Empty;
    [Parameter, EditorRequired] public string EmptyCssClass { get; set; } = string.Empty;
    [Parameter] public IReadOnlyList<RedactionMarkRow> Rows { get; set; } = Array.Empty<RedactionMarkRow>();
    [Parameter] public EventCallback<string> OnGoToMessage { get; set; }
    [Parameter] public EventCallback<string> OnRemoveMark { get; set; }

    /// <summary>
    /// Empty until the user types; it is a private field rather than a parameter, so it keeps its
    /// value when the parent passes new rows.
    /// </summary>
    private string _search = string.Empty;

    private IEnumerable<RedactionMarkRow> FilteredRows
    {
        get
        {
            // Whitespace-only input counts as no filter, so typing only spaces still shows every
            // row.
            if (string.IsNullOrWhiteSpace(_search))
            {
                return Rows;
            }
            // A case-insensitive substring match on Snippet only; for example "card" matches "Card
            // ending 1234", while text that appears only in the date matches nothing.
            return Rows.Where(r => r.Snippet.Contains(_search, StringComparison.OrdinalIgnoreCase));
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RedactionSection>(0);
        builder.AddComponentParameter(1, "Title", Title);
        // Count is the unfiltered total, so it does not change while the user searches.
        builder.AddComponentParameter(2, "Count", Rows.Count);
        builder.AddComponentParameter(3, "CssClass", CssClass);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildSectionContent);
        builder.CloseComponent();
    }

    private void BuildSectionContent(RenderTreeBuilder content)
    {
        // The search box is hidden when there are no rows; when rows exist but none match the
        // search, an empty list is shown instead of EmptyMessage.
        if (Rows.Count == 0)
        {
            content.OpenElement(5, "p");
            content.AddAttribute(6, "class", EmptyCssClass);
            content.AddContent(7, EmptyMessage);
            content.CloseElement();
            return;
        }

        content.OpenElement(8, "input");
        content.AddAttribute(9, "type", "search");
        content.AddAttribute(10, "class", "redaction-mark-search");
        content.AddAttribute(11, "placeholder", SearchPlaceholder);
        content.AddAttribute(12, "aria-label", SearchPlaceholder);
        content.AddAttribute(13, "value", BindConverter.FormatValue(_search));
        // The binder writes each input event into _search, and SetUpdatesAttributeName tells
        // Blazor that the browser's value attribute is already current after the event.
        content.AddAttribute(14, "oninput", EventCallback.Factory.CreateBinder(this, value => _search = value!, _search));
        content.SetUpdatesAttributeName("value");
        content.CloseElement();

        content.OpenElement(15, "ul");
        content.AddAttribute(16, "class", "redaction-mark-list");
        foreach (var row in FilteredRows)
        {
            content.OpenElement(17, "li");
            content.AddAttribute(18, "class", "redaction-mark-row");
            // Keying by MarkId keeps each list item tied to its own mark as filtering adds and
            // removes rows around it.
            content.SetKey(row.MarkId);

            content.OpenElement(19, "span");
            content.AddAttribute(20, "class", "redaction-mark-snippet");
            content.AddAttribute(21, "title", row.Snippet);
            content.AddContent(22, row.Snippet);
            content.CloseElement();
            content.AddMarkupContent(23, "\r\n                    ");

            content.OpenElement(24, "span");
            content.AddAttribute(25, "class", "redaction-mark-date");
            content.AddContent(26, row.FormattedDate);
            content.CloseElement();
            content.AddMarkupContent(27, "\r\n                    ");

            content.OpenElement(28, "span");
            content.AddAttribute(29, "class", "redaction-mark-actions");

            content.OpenElement(30, "button");
            content.AddAttribute(31, "type", "button");
            content.AddAttribute(32, "class", "redaction-mark-goto");
            // Each lambda captures the current loop row, so every button reports its own row's
            // MessageId or MarkId.
            content.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, () => OnGoToMessage.InvokeAsync(row.MessageId)));
            content.AddMarkupContent(34, "\r\n                            Go to message\r\n                        ");
            content.CloseElement();
            content.AddMarkupContent(35, "\r\n                        ");

            content.OpenElement(36, "button");
            content.AddAttribute(37, "type", "button");
            content.AddAttribute(38, "class", "redaction-mark-action");
            content.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, () => OnRemoveMark.InvokeAsync(row.MarkId)));
            content.AddContent(40, ActionLabel);
            content.CloseElement();

            content.CloseElement();
            content.CloseElement();
        }
        content.CloseElement();
    }
}
