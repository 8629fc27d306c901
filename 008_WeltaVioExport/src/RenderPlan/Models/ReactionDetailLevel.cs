/*
 * Gives three reaction detail levels; Full is the default value.
 */
namespace WeltaVio.Export.RenderPlan.Models;

public enum ReactionDetailLevel
{
    Full,

    Compact,

    Minimal
}
