/*
 * Separates a strip's pills into those the owner sent and the rest, keeping each group's order and
 * returning null for any empty group or empty input.
 */
using WeltaVio.Core.Rendering;

namespace WeltaVio.Export.Rendering;

/// <summary>Splits a reaction strip into owner reactions and others for RTL bubble layout.</summary>
internal static class ReactionStripDirection
{
    internal static (ReactionStrip? OwnerSent, ReactionStrip? Others) SplitBySender(ITemplateNode? reactions)
    {
        if (reactions is not ReactionStrip strip || strip.Pills.Count == 0)
        {
            return (null, null);
        }

        List<ReactionPillNode>? sent = null;
        List<ReactionPillNode>? others = null;
        foreach (ReactionPillNode pill in strip.Pills)
        {
            // Owner-sent wins whenever OwnerSentCount is positive, even if others also used that
            // reaction.
            if (pill.OwnerSentCount > 0)
            {
                (sent ??= []).Add(pill);
            }
            else
            {
                (others ??= []).Add(pill);
            }
        }

        return (
            sent is { Count: > 0 } s ? new ReactionStrip(s) : null,
            others is { Count: > 0 } o ? new ReactionStrip(o) : null);
    }
}
