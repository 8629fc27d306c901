/*
 * Assembles the template node tree for one message: an optional header, the bubble and an optional
 * delivery receipt, stacked vertically. Header, bubble and reaction construction is delegated to
 * DateHeaderBuilder, BubbleBuilder and ReactionParagraphBuilder, and several internal members here
 * only forward to them. It also supplies the per-corner radii that shape a bubble by its position
 * in a run.
 */
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Core.Rendering;

public static class TemplateBuilder
{
    public static ITemplateNode BuildMessage(MessageRenderContext ctx)
    {
        var children = new List<ITemplateNode>();

        // A scheduled message with a send time gets the send-later header in place of a date
        // separator, so the two never appear together.
        if (ctx.IsScheduled && ctx.ScheduledSendTime.HasValue)
        {
            children.Add(DateHeaderBuilder.BuildSendLaterHeader(ctx));
        }
        else if (ctx.ShowDateHeader
                 && !string.IsNullOrEmpty(ctx.DateHeaderText)
                 && ctx.DateHeaderStyle != DateHeaderStyle.Hidden)
        {
            children.Add(DateHeaderBuilder.BuildDateSeparator(ctx.DateHeaderText, ctx.DateHeaderStyle));
        }

        children.Add(BubbleBuilder.BuildMessageNode(ctx));

        if (ctx.IsLastSentMessage && !string.IsNullOrEmpty(ctx.DeliveryReceiptText))
        {
            children.Add(BubbleBuilder.BuildDeliveryReceipt(ctx));
        }

        var innerSpacing = new Spacing(RenderConstants.SpacingPts(ctx.MessageSpacing));
        // A lone bubble is returned without a wrapping VStack, so message spacing applies only
        // when a header or receipt is present.
        return children.Count == 1
            ? children[0]
            : new VStack(children, innerSpacing);
    }

    // Delegates to ReactionParagraphBuilder.
    public static string ExtractEmojiGlyph(string emoji) => ReactionParagraphBuilder.ExtractEmojiGlyph(emoji);

    internal static string FormatScheduledLabel(DateTime scheduledSendTime, TimeZoneInfo timeZone = null)
        => DateHeaderBuilder.FormatScheduledLabel(scheduledSendTime, timeZone);

    internal static ReactionParagraph BuildReactionParagraph(
        string locator, string text, float fontSize,
        byte[] thumbnailData = null!, float thumbnailWidth = 0,
        float thumbnailHeight = 0, string prefix = null!, string sender = null!,
        string label = null!)
        => ReactionParagraphBuilder.BuildReactionParagraph(locator, text, fontSize,
            thumbnailData, thumbnailWidth, thumbnailHeight, prefix, sender, label);

    internal static IReadOnlyList<ReactionParagraph> BuildReactionParagraphs(
        MessageRenderContext ctx, float metaFontSize)
        => ReactionParagraphBuilder.BuildReactionParagraphs(ctx, metaFontSize);

    internal static ITemplateNode BuildSendLaterHeader(MessageRenderContext ctx)
        => DateHeaderBuilder.BuildSendLaterHeader(ctx);

    /// <summary>
    /// Free corners are 18 and each corner facing a neighbouring bubble drops to 4: the right side
    /// for sent messages and the left for received ones. For example, a sent Middle bubble gives
    /// (18, 4, 4, 18) in TopLeft, TopRight, BottomRight, BottomLeft order. Unlisted positions fall
    /// back to all-round corners.
    /// </summary>
    public static (float TopLeft, float TopRight, float BottomRight, float BottomLeft) GetAsymmetricCornerRadius(
        bool isSent, BubbleSequencePosition position)
    {
        if (isSent)
        {
            return position switch
            {
                BubbleSequencePosition.Only => (18f, 18f, 18f, 18f),
                BubbleSequencePosition.First => (18f, 18f, 4f, 18f),
                BubbleSequencePosition.Middle => (18f, 4f, 4f, 18f),
                BubbleSequencePosition.Last => (18f, 4f, 18f, 18f),
                _ => (18f, 18f, 18f, 18f)
            };
        }

        return position switch
        {
            BubbleSequencePosition.Only => (18f, 18f, 18f, 18f),
            BubbleSequencePosition.First => (18f, 18f, 18f, 4f),
            BubbleSequencePosition.Middle => (4f, 18f, 18f, 4f),
            BubbleSequencePosition.Last => (4f, 18f, 18f, 18f),
            _ => (18f, 18f, 18f, 18f)
        };
    }
}
