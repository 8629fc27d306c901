using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Components.Export.Rail;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// The export page's NARROW VERTICAL RAIL: the PDF settings dimension
/// cells as a vertical strip at the panel's left, opening the skinny settings panel to their
/// right, with the page action buttons pinned at the rail's bottom. Driven entirely by the
/// parent's state — the rail does not render its own panel.
/// </summary>
public class ExportRail : ComponentBase
{
    /// <summary>The cell whose panel is open.</summary>
    [Parameter]
    public ExportRailCell OpenCell { get; set; }

    /// <summary>True when the skinny panel is open (the active tab is highlighted).</summary>
    [Parameter]
    public bool IsPanelOpen { get; set; } = true;

    /// <summary>Invoked when the user clicks a dimension cell's tab.</summary>
    [Parameter]
    public EventCallback<ExportRailCell> CellClicked { get; set; }

    /// <summary>The working export-preset graph — drives the per-cell status dots.</summary>
    [Parameter] public ExportTemplate? Template { get; set; }

    /// <summary>The PRINTED preset graph — the baseline the per-cell status dots compare against.</summary>
    [Parameter] public ExportTemplate? Baseline { get; set; }

    /// <summary>The document has updates since the last export — feeds the per-cell status dots.</summary>
    [Parameter] public bool IsDirty { get; set; }

    /// <summary>Disables the Save button (a save is in flight).</summary>
    [Parameter] public bool IsSaveDisabled { get; set; }

    /// <summary>A save is in flight — the Save button shows its "Preparing your export…" waiting state.</summary>
    [Parameter] public bool IsSavePending { get; set; }

    /// <summary>A refresh render is in flight — the Refresh button shows its own visible "Rendering" state.</summary>
    [Parameter] public bool IsRefreshPending { get; set; }

    /// <summary>Invoked when the user clicks Refresh → re-render the preview with the current settings.</summary>
    [Parameter]
    public EventCallback OnRefresh { get; set; }

    /// <summary>Invoked when the user clicks Save PDF → export a PDF with the current settings.</summary>
    [Parameter]
    public EventCallback OnSave { get; set; }

    /// <summary>The refresh button's tooltip / accessible label. Overridden while a render is in flight.</summary>
    [Parameter]
    public string RefreshLabel { get; set; } = "Refresh preview";

    /// <summary>The save button's tooltip / accessible label. Overridden while a save is in flight.</summary>
    [Parameter]
    public string SaveLabel { get; set; } = "Save PDF";

    private string EffectiveSaveLabel =>
        IsSavePending ? "Preparing your export…" : SaveLabel;

    private string EffectiveRefreshLabel =>
        IsRefreshPending ? "Rendering preview…" : RefreshLabel;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "export-rail");
        builder.AddAttribute(2, "data-testid", "export-rail");
        builder.AddAttribute(3, "aria-label", "Export options");

        BuildCells(builder);

        // Sequence numbers continue from where BuildCells leaves off (31, then 45), so each helper
        // owns a fixed range. Adding elements means renumbering the later helpers too.
        builder.AddMarkupContent(31, "\r\n\r\n    ");
        BuildRefreshButton(builder);

        builder.AddMarkupContent(45, "\r\n\r\n    ");
        BuildSaveButton(builder);

        builder.CloseElement();
    }

    /// <summary>The strip of dimension-cell tabs, each with its optional status dot.</summary>
    private void BuildCells(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "export-rail-cells");
        foreach (var descriptor in ExportRailCells.All)
        {
            // A tab counts as open only if it is the selected cell and the panel is open. With the
            // panel closed, no tab is highlighted even though OpenCell keeps its value.
            bool isOpen = descriptor.Cell == OpenCell && IsPanelOpen;
            var dot = ExportRailState.DotFor(descriptor.Cell, Template, Baseline, IsDirty);
            var cell = descriptor.Cell;

            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            // The trailing space left when the tab is closed is harmless in a class list.
            builder.AddAttribute(8, "class", "export-rail-tab " + (isOpen ? "export-rail-tab--open" : string.Empty));
            builder.AddAttribute(9, "data-testid", descriptor.RowTestId);
            builder.AddAttribute(10, "data-tab", "export-rail-tab");
            builder.AddAttribute(11, "aria-expanded", isOpen ? "true" : "false");
            builder.AddAttribute(12, "aria-controls", ExportRailCells.PanelElementId(descriptor));
            builder.AddAttribute(13, "title", descriptor.FullLabel);
            builder.AddAttribute(14, "aria-label", descriptor.FullLabel);
            // The cell is copied into a local before the lambda, so each handler captures its own
            // cell rather than sharing the loop's descriptor.
            builder.AddAttribute(15, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(cell)));

            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "export-rail-glyph");
            builder.AddAttribute(18, "aria-hidden", "true");
            builder.AddContent(19, descriptor.Glyph);
            builder.CloseElement();

            builder.AddMarkupContent(20, "\r\n                ");

            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "export-rail-label");
            builder.AddContent(23, descriptor.Label);
            builder.CloseElement();

            // When the dot is None, no status markup is emitted at all. Otherwise a visually
            // hidden label gives screen readers the meaning that the dot only shows by colour.
            if (dot != ExportRailDot.None)
            {
                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "export-rail-status " + ExportRailState.ClassFor(dot));
                builder.AddAttribute(26, "data-testid", "export-rail-status");
                builder.AddMarkupContent(27, "<span class=\"export-rail-status-dot\" aria-hidden=\"true\"></span>\r\n                        ");
                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "class", "export-visually-hidden");
                builder.AddContent(30, ExportRailState.LabelFor(dot));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>The Refresh action, disabled while its render is in flight.</summary>
    private void BuildRefreshButton(RenderTreeBuilder builder)
    {
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", "export-rail-action export-rail-refresh " + (IsRefreshPending ? "export-rail-refresh--pending" : string.Empty));
        builder.AddAttribute(35, "data-testid", "export-rail-refresh");
        // Only the refresh's own pending flag disables it; a save in flight does not block a
        // refresh.
        builder.AddAttribute(36, "disabled", IsRefreshPending);
        builder.AddAttribute(37, "aria-disabled", IsRefreshPending ? "true" : "false");
        builder.AddAttribute(38, "aria-label", EffectiveRefreshLabel);
        builder.AddAttribute(39, "title", EffectiveRefreshLabel);
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRefreshAsync));
        builder.AddMarkupContent(41, "<span class=\"export-rail-glyph\" aria-hidden=\"true\">↻</span>\r\n        ");
        builder.OpenElement(42, "span");
        builder.AddAttribute(43, "class", "export-rail-label");
        builder.AddContent(44, IsRefreshPending ? "Rendering" : "Refresh");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The Save PDF action, with its spinner while a save is in flight.</summary>
    private void BuildSaveButton(RenderTreeBuilder builder)
    {
        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "type", "button");
        builder.AddAttribute(48, "class", "export-rail-action export-rail-save " + (IsSavePending ? "export-rail-save--pending" : string.Empty));
        builder.AddAttribute(49, "data-testid", "export-rail-save");
        // Save is disabled by IsSaveDisabled, separately from IsSavePending. The spinner and
        // pending label can therefore show on a button that is still clickable unless the parent
        // sets both.
        builder.AddAttribute(50, "disabled", IsSaveDisabled);
        builder.AddAttribute(51, "aria-disabled", IsSaveDisabled ? "true" : "false");
        builder.AddAttribute(52, "aria-label", EffectiveSaveLabel);
        builder.AddAttribute(53, "title", EffectiveSaveLabel);
        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSaveAsync));
        builder.AddMarkupContent(55, "<span class=\"export-rail-glyph\" aria-hidden=\"true\">⤓</span>\r\n        ");
        // The visible label is fixed. Only the tooltip and accessible name follow SaveLabel and
        // the pending state.
        builder.AddMarkupContent(56, "<span class=\"export-rail-label\">Save PDF</span>");
        if (IsSavePending)
        {
            builder.OpenElement(57, "span");
            builder.AddAttribute(58, "class", "export-rail-save-spinner");
            builder.AddAttribute(59, "data-testid", "export-rail-save-pending");
            builder.AddAttribute(60, "aria-hidden", "true");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The rail only reports the click; the parent decides what OpenCell and IsPanelOpen become.
    /// </summary>
    private Task OpenAsync(ExportRailCell cell) => CellClicked.InvokeAsync(cell);

    private Task OnRefreshAsync() => OnRefresh.InvokeAsync();

    private Task OnSaveAsync() => OnSave.InvokeAsync();
}
