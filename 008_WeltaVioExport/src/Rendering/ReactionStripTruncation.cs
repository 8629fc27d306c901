/*
 * Trims a reaction strip to what fits a bubble column: MaxRenderablePillCount measures how many
 * leading pills fit the width budget from ReactionStripMetrics, and TruncateToFit keeps that many,
 * turning the last kept pill into a "+N" overflow pill.
 */
using WeltaVio.Core.Rendering;

namespace WeltaVio.Export.Rendering;

/// <summary>Single source of truth for sync overflow guard truncation (all formats).</summary>
internal static class ReactionStripTruncation
{
    /// <summary>
    /// Keeps leading pills that fit <paramref name="bubbleColumnWidthPt"/> minus badge reserve,
    /// appending a "+N" overflow pill for dropped reactions. Returns null when nothing fits.
    /// </summary>
    internal static ITemplateNode? TruncateToFit(ITemplateNode? reactions, float bubbleColumnWidthPt)
    {
        if (reactions is not ReactionStrip strip || strip.Pills.Count == 0)
        {
            return reactions;
        }

        int maxPills = MaxRenderablePillCount(strip, bubbleColumnWidthPt);
        if (maxPills >= strip.Pills.Count)
        {
            return reactions;
        }

        if (maxPills == 0)
        {
            return null;
        }

        List<ReactionPillNode> kept = strip.Pills.Take(maxPills).ToList();
        // The overflow pill replaces the last kept slot, so it counts itself too: 5 pills with 3
        // fitting gives 5 - 3 + 1, shown as "+3".
        int hiddenCount = strip.Pills.Count - kept.Count + 1;
        ReactionPillNode template = kept[^1];
        kept[^1] = template with
        {
            Emoji = $"+{hiddenCount}",
            Count = 1,
            DisplayLabel = $"+{hiddenCount}",
            ThumbnailData = null,
            ThumbnailWidth = 0,
            ThumbnailHeight = 0,
        };

        return new ReactionStrip(kept);
    }

    internal static int MaxRenderablePillCount(ReactionStrip strip, float bubbleColumnWidthPt)
    {
        if (strip.Pills.Count == 0)
        {
            return 0;
        }

        float budget = ReactionStripMetrics.MaxStripWidthPt(bubbleColumnWidthPt);
        int fit = 0;
        float usedWidth = 0f;
        foreach (ReactionPillNode pill in strip.Pills)
        {
            // Pills are measured in order until one overflows; a 188pt column gives a 100pt
            // budget, fitting two single-count pills (84pt) but not a third (126pt).
            usedWidth += ReactionStripMetrics.PillWidthPt + (pill.Count > 1 ? ReactionStripMetrics.PillCountBadgeWidthPt : 0f);
            if (usedWidth > budget)
            {
                break;
            }

            fit++;
        }

        return fit;
    }
}
