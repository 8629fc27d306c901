using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Services.Export;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Components.Export.Tabs;

/// <summary>
/// Header / Footer tab of the Export template editor.
///
/// Header + footer text fields with a clickable style-token palette. The palette renders one
/// chip row per group, entirely data-driven from <see cref="HeaderFooterToken.Groups"/> — no
/// hand-written token markup. Clicking a chip inserts that token into the most-recently-focused
/// header / footer field; when no header / footer field has focus, the token is copied to the
/// clipboard and the user pastes it manually.
///
/// Every edit raises <see cref="TemplateChanged"/> so the parent editor can persist.
/// </summary>
public class HeaderFooterTab : ComponentBase
{
    /// <summary>
    /// The most-recently-focused header / footer field. A token chip click inserts the token
    /// into this field at the caret. Null while no header / footer field has focus.
    /// </summary>
    private HeaderFooterField? _lastFocusedField;

    /// <summary>
    /// Three header fields rendered while <see cref="ExportTemplate.ShowHeader"/> is on.
    /// Iterating one list keeps the markup a single source instead of hand-rolled
    /// <c>&lt;label&gt;</c> blocks.
    /// </summary>
    private static readonly HeaderFooterField[] HeaderFields =
    [
        new HeaderFooterField(
            Label: "Header (left)",
            TestId: "export-header-left",
            ElementId: "export-hf-header-left-input",
            Read: static t => t.HeaderLeft,
            Write: static (t, v) => t.HeaderLeft = v),
        new HeaderFooterField(
            Label: "Header (center)",
            TestId: "export-header-center",
            ElementId: "export-hf-header-center-input",
            Read: static t => t.HeaderCenter,
            Write: static (t, v) => t.HeaderCenter = v),
        new HeaderFooterField(
            Label: "Header (right)",
            TestId: "export-header-right",
            ElementId: "export-hf-header-right-input",
            Read: static t => t.HeaderRight,
            Write: static (t, v) => t.HeaderRight = v),
    ];

    /// <summary>Three footer fields rendered while <see cref="ExportTemplate.ShowFooter"/> is on.</summary>
    private static readonly HeaderFooterField[] FooterFields =
    [
        new HeaderFooterField(
            Label: "Footer (left)",
            TestId: "export-footer-left",
            ElementId: "export-hf-footer-left-input",
            Read: static t => t.FooterLeft,
            Write: static (t, v) => t.FooterLeft = v),
        new HeaderFooterField(
            Label: "Footer (center)",
            TestId: "export-footer-center",
            ElementId: "export-hf-footer-center-input",
            Read: static t => t.FooterCenter,
            Write: static (t, v) => t.FooterCenter = v),
        new HeaderFooterField(
            Label: "Footer (right)",
            TestId: "export-footer-right",
            ElementId: "export-hf-footer-right-input",
            Read: static t => t.FooterRight,
            Write: static (t, v) => t.FooterRight = v),
    ];

    /// <summary>
    /// Injected by the framework before first render; only the token chip handler uses it, for
    /// caret insertion and the clipboard fallback.
    /// </summary>
    [Inject]
    private ITemplateFieldInterop FieldInterop { get; set; } = null!;

    /// <summary>Current template. Owned by the parent editor; we only mutate and re-emit.</summary>
    [Parameter, EditorRequired]
    public ExportTemplate Template { get; set; } = null!;

    /// <summary>Fired after every state change so the parent can persist (e.g. localStorage draft).</summary>
    [Parameter]
    public EventCallback TemplateChanged { get; set; }

    /// <summary>
    /// True when the Legal pack is entitled; passed to each token chip row so legal token chips
    /// can render their preview state when it is false. Defaults to false.
    /// </summary>
    [Parameter]
    public bool LegalPackEnabled { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-editor-tab-body export-editor-header-footer");
        builder.AddAttribute(2, "data-testid", "export-editor-header-footer");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "export-token-palette");
        builder.AddAttribute(5, "data-testid", "export-token-palette");
        foreach (string group in HeaderFooterToken.Groups)
        {
            // Every chip row shares sequence number 6 inside the loop. Rows are matched by
            // position, so if the group list changes order, a row instance can be reused for a
            // different group.
            builder.OpenComponent<TokenChipRow>(6);
            builder.AddComponentParameter(7, "Group", group);
            // Materialises a fresh list on each render, so each render passes a new Tokens
            // instance to the chip row.
            builder.AddComponentParameter(8, "Tokens", (IReadOnlyList<HeaderFooterToken>)HeaderFooterToken.InGroup(group).ToList());
            builder.AddComponentParameter(9, "LegalPackEnabled", LegalPackEnabled);
            // The callback targets this component, so a chip click re-renders the tab as well as
            // running the insert.
            builder.AddComponentParameter(10, "TokenClicked", EventCallback.Factory.Create<HeaderFooterToken>(this, InsertTokenAsync));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // Each toggle gets its own region, so the sequence numbers inside it restart at zero
        // without clashing with the ones here. The same holds for RenderFields.
        RenderToggle(builder, 11, "export-hf-show-header", "Show header", Template.ShowHeader, static (t, v) => t.ShowHeader = v);
        // When the header is off, its fields are not rendered at all, but the header text stays
        // stored in the template.
        if (Template.ShowHeader)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "export-editor-subfield");
            RenderFields(builder, 14, HeaderFields);
            RenderToggle(builder, 15, "export-hf-header-divider", "Header divider", Template.ShowHeaderDivider, static (t, v) => t.ShowHeaderDivider = v);
            builder.CloseElement();
        }

        RenderToggle(builder, 16, "export-hf-show-footer", "Show footer", Template.ShowFooter, static (t, v) => t.ShowFooter = v);
        if (Template.ShowFooter)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "export-editor-subfield");
            RenderFields(builder, 19, FooterFields);
            RenderToggle(builder, 20, "export-hf-footer-divider", "Footer divider", Template.ShowFooterDivider, static (t, v) => t.ShowFooterDivider = v);
            builder.CloseElement();
        }

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "export-field export-slider-field");
        builder.AddMarkupContent(23, "<label for=\"export-hf-font-size-input\">Header / footer font</label>\r\n        ");
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "id", "export-hf-font-size-input");
        builder.AddAttribute(26, "type", "range");
        builder.AddAttribute(27, "min", "6");
        builder.AddAttribute(28, "max", "18");
        builder.AddAttribute(29, "step", "1");
        builder.AddAttribute(30, "data-testid", "export-hf-font-size");
        // Bound one way only: the template value is written back solely by the onchange handler
        // below.
        builder.AddAttribute(31, "value", Template.HeaderFooterFontSize);
        // Uses onchange, not oninput, so the size is saved once when the slider is released rather
        // than on every drag step.
        builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Set(t => t.HeaderFooterFontSize = TemplateFieldEvents.ParseInt(e, t.HeaderFooterFontSize, 6, 18))));
        builder.CloseElement();
        builder.AddContent(33, " ");
        builder.OpenElement(34, "span");
        builder.AddAttribute(35, "class", "export-slider-value");
        builder.AddAttribute(36, "data-testid", "export-hf-font-size-value");
        // Shows the template value, not the live slider position, so the label only updates after
        // a change is committed.
        builder.AddContent(37, Template.HeaderFooterFontSize);
        builder.AddContent(38, " pt");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>Renders one checkbox toggle bound to a template flag.</summary>
    private void RenderToggle(RenderTreeBuilder builder, int sequence, string testId, string text, bool isChecked, Action<ExportTemplate, bool> write)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "export-toggle");
        builder.AddAttribute(2, "data-testid", testId);
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "checkbox");
        builder.AddAttribute(5, "checked", isChecked);
        // The write delegate is static and receives the template as an argument, so a single
        // renderer can serve every boolean flag.
        builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            e => Set(t => write(t, TemplateFieldEvents.ToBool(e)))));
        builder.CloseElement();
        builder.AddContent(7, " ");
        builder.OpenElement(8, "span");
        builder.AddContent(9, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>Renders a labelled text input for each header / footer field.</summary>
    private void RenderFields(RenderTreeBuilder builder, int sequence, HeaderFooterField[] fields)
    {
        builder.OpenRegion(sequence);
        foreach (HeaderFooterField field in fields)
        {
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "class", "export-field");
            builder.OpenElement(2, "span");
            builder.AddContent(3, field.Label);
            builder.CloseElement();
            builder.AddContent(4, " ");
            builder.OpenElement(5, "input");
            builder.AddAttribute(6, "id", field.ElementId);
            builder.AddAttribute(7, "type", "text");
            builder.AddAttribute(8, "data-testid", field.TestId);
            builder.AddAttribute(9, "value", field.Read(Template));
            // The closure captures the loop's field record, which is why the reference check in
            // ClearFocusedField can recognise the same field.
            builder.AddAttribute(10, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _lastFocusedField = field));
            builder.AddAttribute(11, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => ClearFocusedField(field)));
            // Text is written back on change, which fires on blur or Enter. Until then, keystrokes
            // in the field are not in the template.
            builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => Set(t => field.Write(t, TemplateFieldEvents.AsText(e)))));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    /// <summary>
    /// Mutates the parent-owned template in place and then notifies. The order matters because the
    /// parent persists whatever the template holds when the callback fires.
    /// </summary>
    private async Task Set(Action<ExportTemplate> mutate)
    {
        mutate(Template);
        await TemplateChanged.InvokeAsync();
    }

    /// <summary>
    /// Clears the last-focused field when it loses focus. Only clears when the field that lost
    /// focus IS the remembered one, so tabbing field-to-field keeps the remembered target fresh.
    /// </summary>
    private void ClearFocusedField(HeaderFooterField field)
    {
        // Compares by reference because each field record is a static singleton. When the focus
        // moves from one field to another, the old field may blur after the new one has focused,
        // and the check keeps that late blur from wiping the new target.
        if (ReferenceEquals(_lastFocusedField, field))
        {
            _lastFocusedField = null;
        }
    }

    /// <summary>
    /// Handles a token chip press. With a remembered field, inserts the token at that field's
    /// caret, then writes the caret-inserted value back into the template (so a later field
    /// edit does not clobber the insertion) and re-emits. With no remembered field, copies the
    /// token text to the clipboard.
    /// </summary>
    private async Task InsertTokenAsync(HeaderFooterToken token)
    {
        // Takes a local snapshot before any await, because a blur during the interop call can null
        // the backing field.
        HeaderFooterField? target = _lastFocusedField;
        if (target is null)
        {
            // With no field focused, the token is only copied to the clipboard. The template is
            // left unchanged and TemplateChanged is not raised.
            await FieldInterop.CopyTextAsync(token.Token);
            return;
        }

        // The interop returns the input's full new value, not just the token, and that value is
        // what gets written back.
        string updated = await FieldInterop.InsertAtCaretAsync(target.ElementId, token.Token);

        // Fallback: when the field gave back no usable value, append the token to the
        // template value so the click is never a no-op.
        string insertedValue = string.IsNullOrWhiteSpace(updated)
            ? target.Read(Template) + token.Token
            : updated;

        // Writes the inserted value into the template. Without this write, the template would
        // still hold the old text the next time the field re-renders.
        await Set(t => target.Write(t, insertedValue));
    }

    /// <summary>
    /// Describes one header / footer text field: its label, stable <c>data-testid</c>, the
    /// <c>id</c> its <c>&lt;input&gt;</c> renders at (so the caret helper can resolve it), and
    /// accessors that read / write the backing <see cref="ExportTemplate"/> string property.
    /// Used by the field loops to iterate headers and footers without redundant markup.
    /// </summary>
    private sealed record HeaderFooterField(
        string Label,
        string TestId,
        string ElementId,
        Func<ExportTemplate, string> Read,
        Action<ExportTemplate, string> Write);
}
