using WeltaVio.Core.Rendering;

namespace WeltaVio.Export.Rendering;

/// <summary>Layout constants and width estimation for the Messages-style reaction strip.</summary>
internal static class ReactionStripMetrics
{
    /// <summary>Emoji-only pill width (badge omitted when count is 1).</summary>
    internal const float PillWidthPt = 42f;

    /// <summary>Extra width for the "N" numeric badge when emoji count &gt; 1.</summary>
    internal const float PillCountBadgeWidthPt = 14f;

    /// <summary>
    /// Vertical chrome the pill adds around the inner text (padding plus border stroke).
    /// Reused by <see cref="PillHeightPt"/>.
    /// </summary>
    internal const float PillVerticalChromePt = 6f;

    /// <summary>
    /// Multiplier applied to the emoji font size to estimate the rendered glyph-bounds
    /// height of the emoji text. Used by <see cref="PillContentHeightPt"/>.
    /// </summary>
    private const float TextLineAdvanceRatio = 1.33f;

    /// <summary>
    /// Equals PillBorderStrokePt plus PillBottomPaddingPt (1 + 2); keep the three in step if either
    /// changes.
    /// </summary>
    internal const float PillBottomChromePt = 3f; // 1f border + 2pt PaddingBottom before the bubble edge.
    internal const float PillBorderStrokePt = 1f;
    internal const float PillBottomPaddingPt = 2f;

    /// <summary>
    /// Gap (pt) between the bubble's edge and the reaction strip. Added to
    /// <see cref="VerticalLiftPt"/> in <see cref="RowPaddingTopPt"/>.
    /// </summary>
    internal const float GapAbovePillPt = 4f; // Visual clearance above the bubble row.

    /// <summary>
    /// Horizontal bubble-cap trim relative to pill height so most, not all, of the oval sits inside the balloon.
    /// </summary>
    private const float HorizontalInsetFraction = 0.35f;
    internal const float BubbleCornerRadiusPt = 18f;
    internal const float DefaultPillFontSizePt = 11f;
    internal const int TypicalMaxPillCount = 2;
    internal const float MinBubbleCapPt = 80f;
    internal const float RowSlackPt = 8f;

    /// <summary>
    /// Content height is the larger of size + 4 and size * 1.33. At the default 11pt that is
    /// max(15, 14.63) = 15, so the pill is 21pt tall, lifted 20pt, with 24pt row padding.
    /// </summary>
    internal static float PillContentHeightPt(float pillFontSizePt)
        => Math.Max(pillFontSizePt + 4f, pillFontSizePt * TextLineAdvanceRatio);

    /// <summary>Rendered pill height above its row top, including padding and border.</summary>
    internal static float PillHeightPt(float pillFontSizePt)
        => PillContentHeightPt(pillFontSizePt) + PillVerticalChromePt;

    /// <summary>Vertical depth that hangs past the bubble bottom (one border stroke).</summary>
    internal static float PillOverlapDepthPt(float pillFontSizePt)
        => PillBorderStrokePt;

    /// <summary>Upward lift from the row's layout baseline so the pill's bottom edge sits one stroke below the bubble.</summary>
    internal static float VerticalLiftPt(float pillFontSizePt)
        => PillHeightPt(pillFontSizePt) - PillOverlapDepthPt(pillFontSizePt);

    /// <summary>
    /// <see cref="VerticalLiftPt"/> plus <see cref="GapAbovePillPt"/> - the <c>PaddingTop</c>
    /// applied to the lifted pill, and the column height reserved for the strip outside the
    /// bubble.
    /// </summary>
    internal static float RowPaddingTopPt(float pillFontSizePt)
        => VerticalLiftPt(pillFontSizePt) + GapAbovePillPt;

    /// <summary>
    /// Never below the 18pt corner radius; at 11pt, 21 * 0.35 = 7.35, so the radius wins.
    /// </summary>
    internal static float HorizontalInsetPt(float pillFontSizePt)
        => Math.Max(BubbleCornerRadiusPt, PillHeightPt(pillFontSizePt) * HorizontalInsetFraction);

    /// <summary>Largest emoji font size on the strip, or <see cref="DefaultPillFontSizePt"/> when empty.</summary>
    internal static float PillFontSizePt(ITemplateNode? reactions)
    {
        if (reactions is not ReactionStrip strip || strip.Pills.Count == 0)
        {
            // Falls back to the default size (same value as DefaultPillFontSizePt) for a missing
            // or empty strip.
            return 11f;
        }

        float maxSize = 0f;
        foreach (ReactionPillNode pill in strip.Pills)
        {
            // FixedSize overrides the font size when present.
            float sz = pill.FixedSize.HasValue ? pill.FixedSize.Value : pill.Font.Size;
            if (sz > maxSize) { maxSize = sz; }
        }

        // If every pill reports zero or less, the default size is used instead of zero.
        return maxSize > 0f ? maxSize : 11f;
    }

    /// <summary>
    /// Two plain pills plus one badge: 2 * 42 + 14 = 98pt.
    /// </summary>
    internal static float ReserveWidthPt => TypicalMaxPillCount * PillWidthPt + PillCountBadgeWidthPt;

    /// <summary>
    /// Leaves room for the minimum 80pt bubble plus 8pt slack; a column of 88pt or less gives zero,
    /// never negative.
    /// </summary>
    internal static float MaxStripWidthPt(float bubbleColumnWidthPt)
        => Math.Max(0f, bubbleColumnWidthPt - MinBubbleCapPt - 8f);

    /// <summary>
    /// Tightens the bubble cap when a strip is beside the message so the strip does not overlap wide balloons.
    /// </summary>
    internal static float ClampBubbleCapForStrip(
        float documentBubbleCapPt,
        ITemplateNode? reactions,
        float bubbleColumnWidthPt)
    {
        // Only a non-empty strip reserves width and the 8pt gap.
        bool hasStrip = reactions is ReactionStrip { Pills.Count: > 0 };
        float stripWidth = hasStrip
            ? Math.Min(Estimate((ReactionStrip)reactions!), MaxStripWidthPt(bubbleColumnWidthPt))
            : 0f;
        // Example: 300pt column, two pills with one badge = 98pt, so remaining = 300 - 98 - 8 =
        // 194; the result is min(cap, 194) but never under 80.
        float remaining = bubbleColumnWidthPt - stripWidth - (hasStrip ? 8f : 0f);
        return Math.Max(MinBubbleCapPt, Math.Min(documentBubbleCapPt, remaining));
    }

    /// <summary>
    /// Every pill costs 42pt, plus 14pt for each pill whose count exceeds 1.
    /// </summary>
    internal static float Estimate(ReactionStrip strip)
    {
        if (strip.Pills.Count == 0)
        {
            return 0f;
        }

        float total = strip.Pills.Count * PillWidthPt;
        foreach (ReactionPillNode pill in strip.Pills)
        {
            if (pill.Count > 1)
            {
                total += PillCountBadgeWidthPt;
            }
        }

        return total;
    }

    /// <summary>
    /// Without a usable strip, one pill width is assumed rather than zero.
    /// </summary>
    internal static float EstimateOrDefault(ITemplateNode? reactions)
        => reactions is ReactionStrip strip && strip.Pills.Count > 0
            ? Estimate(strip)
            : PillWidthPt;
}
