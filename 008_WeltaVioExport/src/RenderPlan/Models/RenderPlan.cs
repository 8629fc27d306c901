using System.Collections.Generic;

namespace WeltaVio.Export.RenderPlan.Models;

/// <summary>
/// The single authority passed from the resolver to the renderer.
/// The renderer makes no independent layout or definition decisions.
/// </summary>
/// <param name="PageSetup">Resolved physical page geometry.</param>
/// <param name="HeaderFooter">Resolved header/footer placement and content.</param>
/// <param name="SummaryPage">Resolved summary page content, or null when disabled.</param>
/// <param name="DateHeaderPlans">
/// Per-dated-entry header metadata in chronological order.
/// In a batch export, each plan contains only that entry's own date.
/// </param>
/// <param name="BatchDivider">Resolved batch divider layout, or null when batch mode is off.</param>
/// <param name="AttachmentList">
/// Resolved attachment manifest, or null when no attachments were exported.
/// Rendered as the final output in Pass 2 when present.
/// </param>
/// <param name="MarginClamp">
/// Non-null when one or more margins were clamped by the resolver; the renderer emits a warning.
/// </param>
public record RenderPlan(
    PageSetup PageSetup,
    HeaderFooterPlan? HeaderFooter,
    SummaryPagePlan? SummaryPage,
    IReadOnlyList<DateHeaderPlan> DateHeaderPlans,
    BatchDividerPlan? BatchDivider,
    AttachmentListPlan? AttachmentList = null,
    MarginClampDiagnostics? MarginClamp = null);
