/*
 * Renders a form that edits the page-level fields of the ExportTemplate handed in by the parent:
 * three enum dropdowns, four numeric margin inputs and two checkboxes. Dropdown options and margin
 * rows come from the static tables below, so adding an option or an edge means adding a table row.
 * Every render reads the current values from Template to set each control's selected, value or
 * checked state. Every change handler goes through Set, which applies the edit to Template and
 * then raises TemplateChanged.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Components.Export.Tabs;

/// <summary>
/// The Export editor's Page tab: the page size, orientation, layout columns, the
/// four page margins, and the contact-photo / avatar-initials toggles. Page size,
/// orientation, and columns are Enums and bind via a string round-trip; the margins
/// are plain decimals.
/// </summary>
public class PageTab : ComponentBase
{
    /// <summary>Stable test id + display label for each dropdown option.</summary>
    private sealed record Choice<TValue>(TValue Value, string Label, string TestId);

    /// <summary>Stable test id + display label + direct accessor for each page margin.</summary>
    private sealed record MarginEdge(
        string Label,
        string TestId,
        System.Func<WeltaVio.Core.Models.ExportTemplate, decimal> Read,
        System.Action<WeltaVio.Core.Models.ExportTemplate, decimal> Write);

    /// <summary>The page-size options, in the dropdown order.</summary>
    private static readonly Choice<WeltaVio.Core.Models.Enums.PageSize>[] PageSizes =
    [
        new(WeltaVio.Core.Models.Enums.PageSize.Letter, "Letter (8.5 × 11 in)", "export-page-size-letter"),
        new(WeltaVio.Core.Models.Enums.PageSize.A4, "A4 (210 × 297 mm)", "export-page-size-a4"),
        new(WeltaVio.Core.Models.Enums.PageSize.Legal, "Legal (8.5 × 14 in)", "export-page-size-legal"),
        new(WeltaVio.Core.Models.Enums.PageSize.A3, "A3 (297 × 420 mm)", "export-page-size-a3"),
    ];

    /// <summary>The page-orientation options, in the dropdown order.</summary>
    private static readonly Choice<WeltaVio.Core.Models.Enums.Orientation>[] Orientations =
    [
        new(WeltaVio.Core.Models.Enums.Orientation.Portrait, "Portrait (tall)", "export-page-orientation-portrait"),
        new(WeltaVio.Core.Models.Enums.Orientation.Landscape, "Landscape (wide)", "export-page-orientation-landscape"),
    ];

    /// <summary>The layout-column options, in the dropdown order.</summary>
    private static readonly Choice<WeltaVio.Core.Models.Enums.LayoutColumns>[] LayoutColumnOptions =
    [
        new(WeltaVio.Core.Models.Enums.LayoutColumns.SingleColumn, "One column", "export-page-columns-single"),
        new(WeltaVio.Core.Models.Enums.LayoutColumns.TwoColumn, "Two columns", "export-page-columns-two"),
    ];

    /// <summary>The four page margins, in the row-1 → row-2 reading order.</summary>
    private static readonly MarginEdge[] Margins =
    [
        new("Top", "export-page-margin-top", static t => t.MarginTop, static (t, v) => t.MarginTop = v),
        new("Bottom", "export-page-margin-bottom", static t => t.MarginBottom, static (t, v) => t.MarginBottom = v),
        new("Left", "export-page-margin-left", static t => t.MarginLeft, static (t, v) => t.MarginLeft = v),
        new("Right", "export-page-margin-right", static t => t.MarginRight, static (t, v) => t.MarginRight = v),
    ];

    /// <summary>The template being edited.</summary>
    [Parameter]
    [EditorRequired]
    public ExportTemplate Template { get; set; } = default!;

    /// <summary>Raised after any field of <see cref="Template"/> has been changed.</summary>
    [Parameter]
    public EventCallback TemplateChanged { get; set; }

    /// <summary>
    /// Hand-written render tree: each sequence number is a literal tied to one code position, and
    /// Blazor's diff matches elements by it. Loop bodies reuse the same numbers on every pass, for
    /// example 9 to 13 for each page-size option, and must keep them as constants rather than
    /// deriving them from a loop index.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Root container that every later OpenElement nests inside. The final CloseElement at the
        // end of the method closes it, so each Open/Close pair in between must stay balanced.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-editor-tab-body export-editor-page");
        builder.AddAttribute(2, "data-testid", "export-editor-page");

        // Page size
        builder.OpenElement(3, "label");
        builder.AddAttribute(4, "class", "export-field");
        builder.AddMarkupContent(5, "<span>Size</span>\r\n        ");
        builder.OpenElement(6, "select");
        builder.AddAttribute(7, "data-testid", "export-page-size");
        // The lambda reads t.PageSize when the change fires, not a value captured at render time.
        // ParseEnum then turns the posted option string back into the enum.
        builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Set(t => t.PageSize = TemplateFieldEvents.ParseEnum<WeltaVio.Core.Models.Enums.PageSize>(e, t.PageSize))));
        foreach (var choice in PageSizes)
        {
            builder.OpenElement(9, "option");
            // The boxed enum is written to the DOM as its name, for example "A4", which is the
            // string that the onchange handler parses back.
            builder.AddAttribute(10, "value", (object)choice.Value);
            builder.AddAttribute(11, "data-testid", choice.TestId);
            // A true bool renders the attribute and a false one omits it, so only the option equal
            // to Template.PageSize is marked. A value missing from PageSizes leaves no option
            // marked.
            builder.AddAttribute(12, "selected", Template.PageSize == choice.Value);
            builder.AddContent(13, choice.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n\r\n    ");

        // Orientation
        builder.OpenElement(15, "label");
        builder.AddAttribute(16, "class", "export-field");
        builder.AddMarkupContent(17, "<span>Orientation</span>\r\n        ");
        builder.OpenElement(18, "select");
        builder.AddAttribute(19, "data-testid", "export-page-orientation");
        builder.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Set(t => t.Orientation = TemplateFieldEvents.ParseEnum<WeltaVio.Core.Models.Enums.Orientation>(e, t.Orientation))));
        // Same pattern as the size dropdown, driven by the two-entry Orientations table.
        foreach (var choice in Orientations)
        {
            builder.OpenElement(21, "option");
            builder.AddAttribute(22, "value", (object)choice.Value);
            builder.AddAttribute(23, "data-testid", choice.TestId);
            builder.AddAttribute(24, "selected", Template.Orientation == choice.Value);
            builder.AddContent(25, choice.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n\r\n    ");

        // Layout columns
        builder.OpenElement(27, "label");
        builder.AddAttribute(28, "class", "export-field");
        builder.AddMarkupContent(29, "<span>Columns</span>\r\n        ");
        builder.OpenElement(30, "select");
        builder.AddAttribute(31, "data-testid", "export-page-columns");
        builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Set(t => t.LayoutColumns = TemplateFieldEvents.ParseEnum<WeltaVio.Core.Models.Enums.LayoutColumns>(e, t.LayoutColumns))));
        // Same pattern again, over SingleColumn and TwoColumn.
        foreach (var choice in LayoutColumnOptions)
        {
            builder.OpenElement(33, "option");
            builder.AddAttribute(34, "value", (object)choice.Value);
            builder.AddAttribute(35, "data-testid", choice.TestId);
            builder.AddAttribute(36, "selected", Template.LayoutColumns == choice.Value);
            builder.AddContent(37, choice.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n\r\n    ");

        // Margins
        builder.OpenElement(39, "fieldset");
        builder.AddAttribute(40, "class", "export-editor-group export-page-margins");
        builder.AddMarkupContent(41, "<legend class=\"export-field-label\">Margins (in)</legend>");
        // Each iteration gets its own margin variable, so each input's handler reads and writes
        // only its own edge through the Read and Write delegates.
        foreach (var margin in Margins)
        {
            builder.OpenElement(42, "label");
            builder.AddAttribute(43, "class", "export-field export-page-margin");
            builder.OpenElement(44, "span");
            builder.AddContent(45, margin.Label);
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n                ");
            builder.OpenElement(47, "input");
            builder.AddAttribute(48, "type", "number");
            // These bounds are only browser hints. The handler separately passes 0m and 3m to
            // ParseDecimal, so both pairs need to change together.
            builder.AddAttribute(49, "min", "0");
            builder.AddAttribute(50, "max", "3");
            builder.AddAttribute(51, "step", "0.1");
            builder.AddAttribute(52, "data-testid", margin.TestId);
            // Shows the template's current decimal for this edge, for example MarginTop, on each
            // render.
            builder.AddAttribute(53, "value", (object)margin.Read(Template));
            builder.AddAttribute(54, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => Set(t => margin.Write(t, TemplateFieldEvents.ParseDecimal(e, margin.Read(t), 0m, 3m)))));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(55, "\r\n\r\n\r\n    ");

        // Contact photo toggle
        builder.OpenElement(56, "label");
        builder.AddAttribute(57, "class", "export-toggle");
        builder.AddAttribute(58, "data-testid", "export-page-contact-photo");
        builder.OpenElement(59, "input");
        builder.AddAttribute(60, "type", "checkbox");
        // A bool, rendered as a present or absent checked attribute in the same way as selected
        // above.
        builder.AddAttribute(61, "checked", Template.ShowProfilePhotos);
        builder.AddAttribute(62, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Set(t => t.ShowProfilePhotos = TemplateFieldEvents.ToBool(e))));
        builder.CloseElement();
        builder.AddMarkupContent(63, "\r\n        ");
        builder.AddMarkupContent(64, "<span>Contact photo</span>");
        builder.CloseElement();
        builder.AddMarkupContent(65, "\r\n\r\n    ");

        // Avatar initials toggle, hidden while contact photos are on
        builder.OpenElement(66, "div");
        // When ShowProfilePhotos is true, Reserved gets false and the class becomes
        // "export-editor-subfield export-reserved--hidden". When it is false, the class is
        // "export-editor-subfield " with a trailing space. The sub-field stays in the tree either
        // way, and ShowAvatarInitials keeps its value.
        builder.AddAttribute(67, "class", "export-editor-subfield " + Reserved(!Template.ShowProfilePhotos));
        builder.OpenElement(68, "label");
        builder.AddAttribute(69, "class", "export-toggle");
        builder.AddAttribute(70, "data-testid", "export-page-avatar-initials");
        builder.OpenElement(71, "input");
        builder.AddAttribute(72, "type", "checkbox");
        builder.AddAttribute(73, "checked", Template.ShowAvatarInitials);
        // Changing ShowProfilePhotos does not change this flag. Only this checkbox writes
        // ShowAvatarInitials.
        builder.AddAttribute(74, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Set(t => t.ShowAvatarInitials = TemplateFieldEvents.ToBool(e))));
        builder.CloseElement();
        builder.AddMarkupContent(75, "\r\n            ");
        builder.AddMarkupContent(76, "<span>Avatar initials</span>");
        builder.CloseElement();
        builder.CloseElement();

        // Closes the root div opened at the top of the method.
        builder.CloseElement();
    }

    /// <summary>
    /// The CSS class that reserves a sub-field's space while hiding it, so the layout
    /// doesn't shift when the sub-field is toggled.
    /// </summary>
    /// <param name="active">Whether this control is the live one (empty otherwise).</param>
    private static string Reserved(bool active)
    {
        // Inverted check: an inactive control gets the hiding class, and an active one gets an
        // empty string. Callers concatenate the result onto a base class.
        if (!active)
        {
            return "export-reserved--hidden";
        }

        return string.Empty;
    }

    /// <summary>Applies <paramref name="mutate"/> to the template and notifies the parent.</summary>
    private async Task Set(Action<ExportTemplate> mutate)
    {
        // The change is applied before the callback so the parent observes the new value. Because
        // each handler was created with this component as receiver, Blazor re-renders the tab
        // after the handler completes.
        mutate(Template);
        // A TemplateChanged that the parent never bound has no delegate, so awaiting it completes
        // without doing anything, and the edit still stays on Template.
        await TemplateChanged.InvokeAsync();
    }
}
