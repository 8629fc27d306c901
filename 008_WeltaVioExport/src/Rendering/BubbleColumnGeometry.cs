using WeltaVio.Core.Models;
using WeltaVio.Core.Rendering;
using WeltaVio.Export.RenderPlan.Models;

namespace WeltaVio.Export.Rendering;

/// <summary>
/// Bubble-column geometry constants shared by the page planner and the renderers, so every
/// width calculation derives from one definition.
/// </summary>
internal static class BubbleColumnGeometry
{
    /// <summary>
    /// Width reserved for the avatar slot beside a bubble.
    /// </summary>
    internal const float AvatarSlotPt = 32f;

    /// <summary>
    /// Fraction of the content column that a bubble's width is capped at.
    /// </summary>
    internal const float BubbleMaxWidthFraction = 0.85f;

    /// <summary>
    /// Horizontal chrome (both bubble paddings combined).
    /// </summary>
    internal const float BubbleChromeWidthPt = 26f;

    /// <summary>
    /// Smallest bubble column width the planner will accept: chrome plus the minimum legible
    /// text width.
    /// </summary>
    internal const float MinBubbleColumnWidthPt = BubbleChromeWidthPt + MinLegibleTextWidthPt;

    /// <summary>
    /// Smallest text area inside a bubble that is still considered legible.
    /// </summary>
    internal const float MinLegibleTextWidthPt = 62f;

    /// <summary>
    /// Raw (unclamped) bubble-column width for a page setup: the content width split evenly
    /// between the columns, minus the avatar slot, times <see cref="BubbleMaxWidthFraction"/>.
    /// </summary>
    internal static float RawBubbleColumnWidth(PageSetup ps)
    {
        float contentWidth = ps.Width - ps.MarginLeft - ps.MarginRight;
        // The PageSetup variant, which derives the column count from the layout.
        return RawBubbleColumnWidthForContent(contentWidth, ColumnCount(ps), ps.ColumnGutterWidth);
    }

    /// <summary>
    /// Same as <see cref="RawBubbleColumnWidth"/>, taking the raw geometry values directly.
    /// </summary>
    internal static float RawBubbleColumnWidthForContent(float contentWidth, int columnCount, float gutterWidth)
    {
        // There are gutters only between columns, so one column has none.
        float totalGutter = gutterWidth * (columnCount - 1);
        float columnWidth = (contentWidth - totalGutter) / columnCount;
        // Can go negative when the content is narrower than the avatar slot; no lower bound is
        // applied here.
        return (columnWidth - AvatarSlotPt) * BubbleMaxWidthFraction;
    }

    /// <summary>
    /// Total content width needed so that every column yields a bubble of at least
    /// <see cref="MinBubbleColumnWidthPt"/>, plus the gutters between the columns.
    /// </summary>
    internal static float RequiredContentWidthPt(int columnCount, float gutterWidth)
    {
        float totalGutter = gutterWidth * (columnCount - 1);
        // Inverts the bubble formula: one column needs 88/0.85+32, about 135.5pt; two with a 12pt
        // gutter need about 283pt.
        return columnCount * (MinBubbleColumnWidthPt / BubbleMaxWidthFraction + AvatarSlotPt) + totalGutter;
    }

    internal static int ColumnCount(PageSetup ps) =>
        ps.ColumnLayout == ColumnLayout.TwoColumn ? 2 : 1;
}
