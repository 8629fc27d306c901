/*
 * Immutable record grouping a read-only list of reaction pills with one detail level.
 */
namespace WeltaVio.Export.RenderPlan.Models;

public record ReactionsPlan(
    IReadOnlyList<ReactionPill> Pills,
    ReactionDetailLevel DetailLevel);
