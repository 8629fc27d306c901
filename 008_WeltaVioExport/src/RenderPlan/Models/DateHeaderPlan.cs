/*
 * Immutable record bundling a date, message index, font, divider settings and padding.
 */
namespace WeltaVio.Export.RenderPlan.Models;

public record DateHeaderPlan(
    string Date,
    int InsertBeforeMessageIndex,
    PlanFont Font,
    bool ShowDividerLine,
    string DividerColor,
    float PaddingAbove,
    float PaddingBelow);
