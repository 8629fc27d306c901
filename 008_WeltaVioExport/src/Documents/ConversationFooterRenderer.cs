using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using WeltaVio.Export.RenderPlan.Models;
using WeltaVio.Export.Rendering;
using WeltaVio.Export.Utilities;
using WeltaVio.Export.Watermark;

namespace WeltaVio.Export.Documents;

/// <summary>
/// Renders page headers and footers from a <see cref="HeaderFooterPlan"/>.
/// Deep module: callers (<see cref="ConversationDocument"/>) pass the pre-built plan;
/// all layout and color decisions live inside the plan or inside this renderer.
/// </summary>
internal sealed class ConversationFooterRenderer
{
    internal static void RenderHeader(PageDescriptor page, HeaderFooterPlan hf)
    {
        // Only emit the header band when there's something to show. An absent header
        // must not reserve vertical space — otherwise the body would shift down. As in the
        // footer, a Bates stamp prints only through a {BatesNumber} token in a cell, so empty
        // cells mean no header.
        if (string.IsNullOrEmpty(hf.HeaderRow.Left)
            && string.IsNullOrEmpty(hf.HeaderRow.Center)
            && string.IsNullOrEmpty(hf.HeaderRow.Right))
            return;

        // The header renders the Bates stamp and exhibit into its cells as well, so both must
        // reach this call.
        page.Header().Column(col =>
        {
            col.Item().Row(row =>
            {
                RenderThreeCellRow(row, hf.HeaderRow, hf.Font, bates: hf.BatesStamp,
                    exhibit: BuildExhibit(hf));
            });

            if (hf.ShowHeaderDivider)
            {
                // The header divider goes below the row, while the footer divider goes above it.
                col.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(PdfTemplateRenderer.ParseColor("#c7c7cc"));
            }
        });
    }

    internal static void RenderFooter(PageDescriptor page, HeaderFooterPlan hf, string licenseeName)
    {
        // A Bates stamp alone does not force a footer. One of the footer cells must carry the
        // {BatesNumber} placeholder.
        bool hasBates = hf.BatesStamp is not null &&
            (hf.FooterRow.Left.Contains("{BatesNumber}", StringComparison.Ordinal) ||
             hf.FooterRow.Center.Contains("{BatesNumber}", StringComparison.Ordinal) ||
             hf.FooterRow.Right.Contains("{BatesNumber}", StringComparison.Ordinal));

        // Whitespace-only names count as no licensee, the same rule GetMetadata uses for Author.
        bool hasLicensee = !string.IsNullOrWhiteSpace(licenseeName);

        // Only emit the footer band when there's something to show. An absent footer
        // must not reserve vertical space — otherwise the body would shrink.
        bool hasContent = !(string.IsNullOrEmpty(hf.FooterRow.Left)
            && string.IsNullOrEmpty(hf.FooterRow.Center)
            && string.IsNullOrEmpty(hf.FooterRow.Right)
            && hf.ProvenanceFooter is null
            && hf.AttributionLine is null)
            || hasBates
            || hasLicensee;

        // Returning before page.Footer() keeps the body from losing the footer band's height.
        if (!hasContent) return;

        page.Footer().Column(col =>
        {
            if (hf.ShowFooterDivider)
            {
                col.Item().PaddingBottom(2).LineHorizontal(0.5f).LineColor(PdfTemplateRenderer.ParseColor("#c7c7cc"));
            }

            // The three-cell row is always emitted, even with empty cells, once the footer has any
            // content.
            col.Item().Row(row =>
            {
                RenderThreeCellRow(row, hf.FooterRow, hf.Font, bates: hf.BatesStamp,
                    exhibit: BuildExhibit(hf));
            });

            if (hf.ProvenanceFooter is not null)
            {
                string prov = BuildProvenanceLine(hf.ProvenanceFooter);
                // One point smaller than the plan font, so the plan font size has to stay above 1.
                col.Item().PaddingTop(1).Text(prov)
                    .FontSize(hf.Font.Size - 1f)
                    .FontColor(PdfTemplateRenderer.ParseColor("#8e8e93"));
            }

            if (hf.AttributionLine is not null)
            {
                // Attribution line sits below the main footer row in tiny gray text.
                col.Item().PaddingTop(1).Text(hf.AttributionLine)
                    .FontSize(7f)
                    .FontColor(PdfTemplateRenderer.ParseColor("#8e8e93"));
            }

            // Licensee clause: when a licensee display name is configured, surface
            // it at the bottom of the footer. No licensee skips the block.
            if (hasLicensee)
            {
                // Rendered last, so the licensee line always sits at the very bottom of the
                // footer.
                LicenseeFooter.RenderLine(col, licenseeName);
            }
        });
    }

    // ── Helpers ────────────────────────────────────────────────────────

    private static ExhibitNumberFormatter? BuildExhibit(HeaderFooterPlan hf) =>
        !string.IsNullOrEmpty(hf.ExhibitDesignation)
            ? new ExhibitNumberFormatter("Exhibit", hf.ExhibitDesignation) : null;

    /// <summary>
    /// Three equal relative widths, so each cell's alignment is relative to its own third of the
    /// row.
    /// </summary>
    private static void RenderThreeCellRow(RowDescriptor row, ThreeCellRow cells,
        PlanFont font, BatesStampPlan? bates = null, ExhibitNumberFormatter? exhibit = null)
    {
        row.RelativeItem().AlignLeft().Element(c =>
            ConversationCellRenderer.RenderCell(c, cells.Left, font, bates, exhibit));
        row.RelativeItem().AlignCenter().Element(c =>
            ConversationCellRenderer.RenderCell(c, cells.Center, font, bates, exhibit));
        row.RelativeItem().AlignRight().Element(c =>
            ConversationCellRenderer.RenderCell(c, cells.Right, font, bates, exhibit));
    }

    /// <summary>
    /// Empty fields are skipped rather than printed as empty labels. If all are empty the line is
    /// blank, but the row space is still used.
    /// </summary>
    private static string BuildProvenanceLine(ProvenanceFooterPlan p)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(p.DeviceName)) parts.Add(p.DeviceName);
        if (!string.IsNullOrEmpty(p.Udid)) parts.Add($"UDID: {p.Udid}");
        if (!string.IsNullOrEmpty(p.BackupDate)) parts.Add($"Backup: {p.BackupDate}");
        if (!string.IsNullOrEmpty(p.AppVersion)) parts.Add($"WeltaVio {p.AppVersion}");
        // Example: device "Phone" and version "1.2" give "Phone · WeltaVio 1.2".
        return string.Join(" · ", parts);
    }
}
