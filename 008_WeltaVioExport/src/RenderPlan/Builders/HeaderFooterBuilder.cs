/*
 * Turns an export request into the page header and footer plan. A token replacer is built from the
 * request's values, and the header and footer cells are filled through it. All rows share one
 * font. The optional Bates stamp and device provenance footer are built separately, and each is
 * null when its feature is off. A hidden header or footer still produces a row of three empty
 * cells, and its divider flag is forced to false.
 */
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;
using WeltaVio.Export.RenderPlan.Models;
using WeltaVio.Export.Utilities;

namespace WeltaVio.Export.RenderPlan.Builders;

public static class HeaderFooterBuilder
{
    private const string DefaultFontFamily = "default";
    private const string DarkGrayColor = "#3c3c43";
    // Footer-only; shown only when the footer is enabled.
    private const string AttributionText = "iPhone Messages · Exported via WeltaVio (Windows)";

    /// <summary>
    /// Builds the <see cref="HeaderFooterPlan"/> from an <see cref="ExportRequest"/>,
    /// resolving the header and footer token cells (left/center/right) and pre-computing the
    /// Bates stamp, device provenance footer, and exhibit designation values once.
    /// </summary>
    /// <param name="request">Export request carrying the template, contact map, and device info.</param>
    public static HeaderFooterPlan Build(ExportRequest request)
    {
        var template = request.Template;
        var tokenValues = TokenValues.FromRequest(request);
        var tokenHandler = new ExportTokenReplacer(tokenValues);

        // A null template cell becomes an empty string before token replacement. When ShowHeader
        // is false the row holds three empty strings rather than null, so consumers always get a
        // row.
        ThreeCellRow headerCells = template.ShowHeader
            ? new ThreeCellRow(
                Left: tokenHandler.Replace(template.HeaderLeft ?? string.Empty),
                Center: tokenHandler.Replace(template.HeaderCenter ?? string.Empty),
                Right: tokenHandler.Replace(template.HeaderRight ?? string.Empty))
            : new ThreeCellRow(string.Empty, string.Empty, string.Empty);

        ThreeCellRow footerCells = template.ShowFooter
            ? new ThreeCellRow(
                Left: tokenHandler.Replace(template.FooterLeft ?? string.Empty),
                Center: tokenHandler.Replace(template.FooterCenter ?? string.Empty),
                Right: tokenHandler.Replace(template.FooterRight ?? string.Empty))
            : new ThreeCellRow(string.Empty, string.Empty, string.Empty);

        var headerFooterFont = new PlanFont(
            DefaultFontFamily,
            template.HeaderFooterFontSize,
            DarkGrayColor);

        var batesStamp = BuildBatesStamp(request);
        var provenanceFooter = BuildProvenanceFooter(request);

        // The attribution line is null unless the footer is shown. The exhibit designation comes
        // from the formatter on every call, whatever the header and footer flags are.
        return new HeaderFooterPlan(
            HeaderRow: headerCells,
            FooterRow: footerCells,
            ShowHeaderDivider: template.ShowHeader && template.ShowHeaderDivider,
            ShowFooterDivider: template.ShowFooter && template.ShowFooterDivider,
            Font: headerFooterFont,
            ProvenanceFooter: provenanceFooter,
            BatesStamp: batesStamp,
            AttributionLine: template.ShowFooter ? AttributionText : null,
            ExhibitDesignation: new ExhibitNumberFormatter(template).Designation);
    }

    private static BatesStampPlan? BuildBatesStamp(ExportRequest request)
    {
        var template = request.Template;
        if (!template.BatesNumbering)
        {
            return null;
        }

        var batesPrefix = template.BatesPrefix ?? string.Empty;
        // Dash maps to "-" and Underscore to "_". Any other value maps to an empty string, so the
        // prefix and the number join directly.
        var batesSeparator = template.BatesSeparator switch
        {
            BatesSeparator.Dash => "-",
            BatesSeparator.Underscore => "_",
            _ => string.Empty
        };
        // The template width is forced into the range 2 to 8. For example, 1 becomes 2 and 12
        // becomes 8.
        var batesPadWidth = Math.Clamp(template.BatesPaddingWidth, 2, 8);
        // A start number from the request overrides the template's. Any start below 1 is raised to
        // 1 before the front-matter shift.
        var batesStart = request.BatesStartNumberOverride ?? template.BatesStartNumber;
        if (batesStart < 1)
        {
            batesStart = 1;
        }

        // Front-matter pages count toward the page ordinal, so shift the start down by them.
        batesStart -= request.FrontMatterPageCount;

        // After the shift the start can drop below 1. For example, a start of 1 with 3
        // front-matter pages gives StartNumber -2.
        return new BatesStampPlan(
            Prefix: batesPrefix,
            Separator: batesSeparator,
            Digits: batesPadWidth,
            Placement: template.BatesPlacement,
            StartNumber: batesStart);
    }

    private static ProvenanceFooterPlan? BuildProvenanceFooter(ExportRequest request)
    {
        var template = request.Template;
        if (!template.IncludeDeviceProvenanceFooter)
        {
            return null;
        }

        // A provenance footer needs both the template switch and device provenance on the request.
        // If either is missing, the result is null.
        var provenance = request.DeviceProvenance;
        if (provenance is null)
        {
            return null;
        }

        // A null backup date becomes an empty string; otherwise it is formatted as yyyy-MM-dd. The
        // other fields pass through unchanged.
        return new ProvenanceFooterPlan(
            DeviceName: provenance.DeviceName,
            Udid: provenance.Udid,
            BackupDate: provenance.BackupDate?.ToString("yyyy-MM-dd") ?? string.Empty,
            AppVersion: provenance.WeltaVioVersion);
    }
}
