/*
 * Immutable record combining header and footer rows, divider flags, font, provenance and stamp
 * sub-plans, and attribution text.
 */
namespace WeltaVio.Export.RenderPlan.Models;

/// <summary>
/// ExhibitDesignation is optional and is null when callers omit it.
/// </summary>
public record HeaderFooterPlan(
    ThreeCellRow HeaderRow,
    ThreeCellRow FooterRow,
    bool ShowHeaderDivider,
    bool ShowFooterDivider,
    PlanFont Font,
    ProvenanceFooterPlan ProvenanceFooter,
    BatesStampPlan BatesStamp,
    string AttributionLine,
    string? ExhibitDesignation = null);
