namespace WeltaVio.App.Client.Components.Export;

using WeltaVio.App.Client.Components.Export.Inspector;
using WeltaVio.App.Client.Components.Export.Rail;
using WeltaVio.App.Client.Components.Export.Tabs;
using WeltaVio.Core.Models;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;


/// <summary>
/// Expanded-mode rendering of the currently-open rail cell. The Template and Scope
/// cells show content handed in by the host page. Every other cell shows the
/// editor for its inspector group, and that editor edits the template in place.
/// </summary>
public class ExportRailPanel : ComponentBase
{
    /// <summary>
    /// The template being edited. Mutated in place by the children;
    /// <see cref="TemplateChanged"/> signals each mutation.
    /// </summary>
    [Parameter, EditorRequired]
    public ExportTemplate Template { get; set; } = null!;

    /// <summary>Fires after any child mutates the template in place.</summary>
    [Parameter]
    public EventCallback TemplateChanged { get; set; }

    /// <summary>The rail cell whose panel is rendered.</summary>
    [Parameter]
    public ExportRailCell OpenCell { get; set; }

    /// <summary>
    /// Content rendered for <see cref="ExportRailCell.Template"/>, supplied by the
    /// host page.
    /// </summary>
    [Parameter]
    public RenderFragment? TemplatePanel { get; set; }

    /// <summary>
    /// Content rendered for <see cref="ExportRailCell.Scope"/>, supplied by the
    /// host page.
    /// </summary>
    [Parameter]
    public RenderFragment? ScopePanel { get; set; }

    /// <summary>
    /// Locked state of the legal layer, passed unchanged to the Legal tab.
    /// </summary>
    [Parameter]
    public bool? LegalLockedOverride { get; set; }

    /// <summary>
    /// Whether the Legal Emphasis Pack (<c>lep</c>) is locked. This value determines
    /// <see cref="LegalPackEnabled"/>.
    /// </summary>
    [Parameter]
    public bool? LepLockedOverride { get; set; }

    /// <summary>
    /// The summary passed to <see cref="InspectorGroupSummaries.For"/> for the open
    /// group's header line.
    /// </summary>
    [Parameter]
    public string? MessagesSummary { get; set; }

    /// <summary>The cell whose panel and inspector group are currently open.</summary>
    private ExportRailCells.CellDescriptor Descriptor => ExportRailCells.For(OpenCell);

    /// <summary>
    /// Whether the legal-pack capabilities are available. <see cref="LepLockedOverride"/>
    /// is the LEP flag (true = locked = off), so the capabilities are on only when it is
    /// false. A null counts as locked.
    /// </summary>
    private bool LegalPackEnabled => !(LepLockedOverride ?? true);

    /// <summary>
    /// The announced expansion text: the open cell's own label.
    /// </summary>
    private string Announcement => Descriptor.FullLabel + " expanded";

    /// <summary>
    /// Relays every child's change notification to <see cref="TemplateChanged"/>.
    /// </summary>
    private Task RaiseChanged() => TemplateChanged.InvokeAsync();

    /// <summary>
    /// Builds the panel as a live region, then a header, then a scroller holding the open cell's
    /// body. The sequence numbers are fixed per source position, so Blazor's diff can match frames
    /// across renders; reusing or reordering them would make it patch the wrong elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "export-template-editor export-rail-panel-body");
        builder.AddAttribute(2, "data-testid", "export-template-editor");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "export-inspector-live");
        builder.AddAttribute(5, "data-testid", "export-inspector-live");
        // Polite live region, so screen readers announce the expanded cell after the current
        // speech instead of interrupting it. It stays in the tree on every render so that a text
        // change is what gets announced.
        builder.AddAttribute(6, "aria-live", "polite");
        builder.AddAttribute(7, "role", "status");
        builder.AddContent(8, Announcement);
        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n\r\n    ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "export-rail-panel-header");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "export-editor-name-label");
        builder.AddAttribute(14, "data-testid", "export-editor-name");
        builder.AddContent(15, Template.Name);
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n\r\n        ");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "export-rail-panel-group");
        builder.AddContent(19, Descriptor.FullLabel);
        builder.CloseElement();
        // The Template and Scope cells have no inspector group, so they get no summary span and
        // the header shows only the name and label.
        if (Descriptor.Group is { } summaryGroup)
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "export-inspector-row-summary");
            builder.AddAttribute(22, "data-testid", "export-inspector-summary");
            // The header summary is recomputed from the template on each render, so in-place edits
            // by the child editor show up once TemplateChanged makes the host re-render.
            builder.AddContent(23, InspectorGroupSummaries.For(summaryGroup, Template, MessagesSummary));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n\r\n    ");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "export-rail-panel-scroller");
        // The switch is on the descriptor's cell, not on OpenCell. Every branch writes the same id
        // from PanelElementId, so an element pointing at the panel by id finds it whichever cell
        // is open.
        switch (Descriptor.Cell)
        {
            case ExportRailCell.Template:
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "export-editor-tab-body export-rail-panel-template");
                builder.AddAttribute(29, "id", ExportRailCells.PanelElementId(Descriptor));
                builder.AddAttribute(30, "data-testid", Descriptor.PanelTestId);
                // A null fragment renders nothing, so a host that passes no TemplatePanel gets an
                // empty body, not an error.
                builder.AddContent(31, TemplatePanel);
                builder.CloseElement();
                break;

            case ExportRailCell.Scope:
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "export-editor-tab-body export-rail-panel-scope");
                builder.AddAttribute(34, "id", ExportRailCells.PanelElementId(Descriptor));
                builder.AddAttribute(35, "data-testid", Descriptor.PanelTestId);
                builder.AddContent(36, ScopePanel);
                builder.CloseElement();
                break;

            default:
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "export-inspector-panel");
                builder.AddAttribute(39, "id", ExportRailCells.PanelElementId(Descriptor));
                builder.AddAttribute(40, "data-testid", Descriptor.PanelTestId);
                // A cell with no group still gets the empty panel div, so its id and test id are
                // always present.
                if (Descriptor.Group is { } group)
                {
                    RenderGroupEditor(builder, group);
                }
                builder.CloseElement();
                break;
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the inspector editor for the open group. Each editor receives the same Template
    /// instance, so its edits land directly in the host's object. A group with no case here renders
    /// an empty panel.
    /// </summary>
    private void RenderGroupEditor(RenderTreeBuilder builder, InspectorGroup group)
    {
        // A single callback bound to this component is shared by the editors. Because it is
        // created from this, Blazor re-renders this panel after each invocation as well as
        // notifying the host.
        var changed = EventCallback.Factory.Create(this, RaiseChanged);

        switch (group)
        {
            case InspectorGroup.Messages:
                builder.OpenComponent<MessagesGroup>(41);
                builder.AddComponentParameter(42, "Template", Template);
                builder.AddComponentParameter(43, "TemplateChanged", changed);
                builder.CloseComponent();
                break;

            case InspectorGroup.Look:
                builder.OpenComponent<StyleTab>(44);
                builder.AddComponentParameter(45, "Template", Template);
                builder.AddComponentParameter(46, "TemplateChanged", changed);
                builder.CloseComponent();
                break;

            case InspectorGroup.Page:
                builder.OpenComponent<PageTab>(47);
                builder.AddComponentParameter(48, "Template", Template);
                builder.AddComponentParameter(49, "TemplateChanged", changed);
                builder.CloseComponent();
                break;

            case InspectorGroup.Details:
                builder.OpenComponent<ContentTab>(50);
                builder.AddComponentParameter(51, "Template", Template);
                builder.AddComponentParameter(52, "TemplateChanged", changed);
                // The CSV and full-resolution bundle options both follow the LEP lock, so with
                // LepLockedOverride null or true both are off.
                builder.AddComponentParameter(53, "MetadataCsvEnabled", LegalPackEnabled);
                builder.AddComponentParameter(54, "FullResAttachmentBundleEnabled", LegalPackEnabled);
                builder.CloseComponent();
                break;

            case InspectorGroup.HeaderFooter:
                builder.OpenComponent<HeaderFooterTab>(55);
                builder.AddComponentParameter(56, "Template", Template);
                builder.AddComponentParameter(57, "TemplateChanged", changed);
                builder.AddComponentParameter(58, "LegalPackEnabled", LegalPackEnabled);
                builder.CloseComponent();
                break;

            case InspectorGroup.Legal:
                builder.OpenComponent<LegalTab>(59);
                builder.AddComponentParameter(60, "Template", Template);
                builder.AddComponentParameter(61, "TemplateChanged", changed);
                // The legal lock passes through unchanged, null included, so LegalTab decides for
                // itself what an absent value means. Only BindMatterMetadataEnabled follows the
                // LEP lock.
                builder.AddComponentParameter(62, "LockedOverride", LegalLockedOverride);
                builder.AddComponentParameter(63, "BindMatterMetadataEnabled", LegalPackEnabled);
                builder.CloseComponent();
                break;
        }
    }
}
