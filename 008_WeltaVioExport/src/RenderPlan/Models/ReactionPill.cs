/*
 * Immutable record for one reaction pill's content and styling; FixedSize is nullable, so it may
 * be absent.
 */
namespace WeltaVio.Export.RenderPlan.Models;

public record ReactionPill(
    string Emoji,
    string Label,
    int Count,
    string BackgroundColor,
    PlanFont Font,
    float Padding,
    string DisplayLabel,
    float PaddingHorizontal,
    float PaddingVertical,
    float? FixedSize);
