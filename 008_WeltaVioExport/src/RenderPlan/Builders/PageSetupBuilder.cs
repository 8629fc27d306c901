using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;
using WeltaVio.Core.Rendering;
using WeltaVio.Export.RenderPlan.Models;
using WeltaVio.Export.Rendering;

namespace WeltaVio.Export.RenderPlan.Builders;

/// <summary>
/// Converts template inches to PDF points at 72 per inch; Letter portrait is 612 by 792.
/// </summary>
public static class PageSetupBuilder
{
    private const float PointsPerInch = 72f;

    // Gap between the two columns of a two-column layout.
    private const float TwoColumnGutterWidth = 12f;

    /// <summary>
    /// Builds the immutable <see cref="PageSetup"/> from an <see cref="ExportTemplate"/>,
    /// converting the template's inch-denominated geometry (page size, margins, orientation, and
    /// column layout) into PDF point units. Horizontal margins may be clamped; see
    /// <see cref="BuildWithDiagnostics"/>.
    /// </summary>
    /// <param name="template">Export template containing page size, orientation, and margin settings.</param>
    public static PageSetup Build(ExportTemplate template)
    {
        return BuildWithDiagnostics(template).PageSetup;
    }

    /// <summary>
    /// Like <see cref="Build(ExportTemplate)"/>, but also returns a
    /// <see cref="MarginClampDiagnostics"/> when the template's left+right margins exceed the
    /// width left over after reserving the minimum bubble columns
    /// (see <see cref="BubbleColumnGeometry.RequiredContentWidthPt"/>).
    /// </summary>
    public static PageSetupBuildResult BuildWithDiagnostics(ExportTemplate template)
    {
        var (pageWidthInches, pageHeightInches) = GetPageDimensionsInches(template.PageSize);

        float width;
        float height;
        // Landscape swaps the stored dimensions, so the size table only holds portrait values.
        if (template.Orientation == Orientation.Landscape)
        {
            width = pageHeightInches * PointsPerInch;
            height = pageWidthInches * PointsPerInch;
        }
        else
        {
            width = pageWidthInches * PointsPerInch;
            height = pageHeightInches * PointsPerInch;
        }

        float marginTop = (float)template.MarginTop * PointsPerInch;
        float marginBottom = (float)template.MarginBottom * PointsPerInch;
        float marginLeft = (float)template.MarginLeft * PointsPerInch;
        float marginRight = (float)template.MarginRight * PointsPerInch;

        var pageOrientation = template.Orientation == Orientation.Landscape
            ? PageOrientation.Landscape
            : PageOrientation.Portrait;

        ColumnLayout columnLayout;
        float columnGutterWidth;
        if (template.LayoutColumns == LayoutColumns.Two)
        {
            columnLayout = ColumnLayout.TwoColumn;
            columnGutterWidth = TwoColumnGutterWidth;
        }
        else
        {
            columnLayout = ColumnLayout.Single;
            columnGutterWidth = 0f;
        }

        // Single is the fallback for any layout value other than Two.
        int effectiveColumnCount = columnLayout == ColumnLayout.TwoColumn ? 2 : 1;
        // Only left and right margins are clamped; top and bottom pass through unchanged.
        var (clampedLeft, clampedRight, clampDiagnostics) = ClampHorizontalMargins(
            pageWidth: width,
            marginLeft: marginLeft,
            marginRight: marginRight,
            columnCount: effectiveColumnCount,
            gutterWidth: columnGutterWidth);

        var pageSetup = new PageSetup(
            Width: width,
            Height: height,
            MarginTop: marginTop,
            MarginBottom: marginBottom,
            MarginLeft: clampedLeft,
            MarginRight: clampedRight,
            Orientation: pageOrientation,
            ColumnLayout: columnLayout,
            ColumnGutterWidth: columnGutterWidth);

        return new PageSetupBuildResult(pageSetup, clampDiagnostics);
    }

    /// <summary>
    /// Scales a margin pair down proportionally (preserving the left:right ratio) only when
    /// their sum exceeds the width left over after reserving the minimum bubble columns.
    /// The diagnostics are null when no clamping was needed.
    /// </summary>
    private static (float Left, float Right, MarginClampDiagnostics? Diagnostics) ClampHorizontalMargins(
        float pageWidth,
        float marginLeft,
        float marginRight,
        int columnCount,
        float gutterWidth)
    {
        float bubbleColumnTotal = BubbleColumnGeometry.RequiredContentWidthPt(columnCount, gutterWidth);
        // This is the largest left+right sum that still leaves room for the minimum bubble
        // columns; it goes negative on a very narrow page.
        float minimumReadingWidth = pageWidth - bubbleColumnTotal;
        float requestedTotal = marginLeft + marginRight;

        // Equal to the limit still counts as fitting, and returns null diagnostics.
        if (requestedTotal <= minimumReadingWidth)
        {
            return (marginLeft, marginRight, null);
        }

        // Never hand a negative margin budget downstream when the page itself is too narrow.
        float clampedReadingWidth = Math.Max(0f, minimumReadingWidth);
        // Zero requested margins give zero fractions, which avoids dividing by zero.
        float leftFraction = requestedTotal > 0f ? marginLeft / requestedTotal : 0f;
        float rightFraction = requestedTotal > 0f ? marginRight / requestedTotal : 0f;
        // Keeps the ratio; for example 2:1 margins over a 30pt budget become 20 and 10.
        float scaledLeft = clampedReadingWidth * leftFraction;
        float scaledRight = clampedReadingWidth * rightFraction;

        var diagnostics = new MarginClampDiagnostics(
            RequestedMarginLeftPt: marginLeft,
            RequestedMarginRightPt: marginRight,
            AppliedMarginLeftPt: scaledLeft,
            AppliedMarginRightPt: scaledRight,
            RequestedBubbleColumnWidthPt: BubbleColumnGeometry.RawBubbleColumnWidthForContent(
                pageWidth - requestedTotal, columnCount, gutterWidth),
            MinBubbleColumnWidthPt: BubbleColumnGeometry.MinBubbleColumnWidthPt,
            ColumnCount: columnCount);

        return (scaledLeft, scaledRight, diagnostics);
    }

    private static (float WidthInches, float HeightInches) GetPageDimensionsInches(PageSize pageSize)
    {
        return pageSize switch
        {
            PageSize.Letter => (8.5f, 11f),
            PageSize.A4 => (8.27f, 11.69f),
            PageSize.Legal => (8.5f, 14f),
            PageSize.Tabloid => (11.69f, 16.54f),
            _ => (8.5f, 11f)
        };
    }
}
