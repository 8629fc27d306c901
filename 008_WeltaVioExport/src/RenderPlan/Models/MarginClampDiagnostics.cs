/*
 * Immutable record setting requested beside applied left and right margins, plus bubble column
 * widths and column count.
 */
namespace WeltaVio.Export.RenderPlan.Models;

public record MarginClampDiagnostics(
    float RequestedMarginLeftPt,
    float RequestedMarginRightPt,
    float AppliedMarginLeftPt,
    float AppliedMarginRightPt,
    float RequestedBubbleColumnWidthPt,
    float MinBubbleColumnWidthPt,
    int ColumnCount);
