using WeltaVio.Core.Models.Redaction;
using WeltaVio.Core.Rendering;

namespace WeltaVio.Export.Rendering;

/// <summary>
/// Pre-render transform that masks per-message text spans and, when the effective set
/// is whole-message redacted, collapses the message to a single lowercase slug. All
/// redacted characters are rewritten to lowercase <c>n</c> glyphs, and the applied set is
/// carried on <see cref="MessageRenderContext.EffectiveRedactions"/>.
/// </summary>
public static class RedactionContextApplier
{
    private const char MaskGlyph = 'n';

    /// <summary>
    /// Canonical whole-message redaction marker (four lowercase <c>n</c> glyphs).
    /// </summary>
    public const string WholeMessageSlug = "nnnn";

    /// <summary>
    /// Returns a context whose bubble content spans and reply quote text have been masked,
    /// and, when <see cref="EffectiveRedactionSet.WholeMessageRedacted"/> is true, whose
    /// content is collapsed to the whole-message slug with reply, attachment, contact,
    /// link, edit, reaction and balloon data cleared.
    /// </summary>
    public static MessageRenderContext Apply(MessageRenderContext ctx, EffectiveRedactionSet maskSet)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(maskSet);

        // Whole-message redaction wins over spans, so spans are ignored when the flag is set.
        if (maskSet.WholeMessageRedacted)
        {
            return ApplyWholeMessage(ctx);
        }

        if (maskSet.Spans.Count == 0)
        {
            // With no spans the same context instance is returned, and EffectiveRedactions is not
            // set.
            return ctx;
        }

        string maskedContent = ApplySpansToText(ctx.Content, maskSet.Spans);
        // Any non-empty reply quote is fully masked, and capped at 16 glyphs, so the quote's
        // length is not carried past 16.
        string? maskedReplyToContent = string.IsNullOrEmpty(ctx.ReplyToContent)
            ? ctx.ReplyToContent
            : new string(MaskGlyph, Math.Min(ctx.ReplyToContent.Length, 16));

        return ctx with
        {
            Content = maskedContent,
            ReplyToContent = maskedReplyToContent,
            EffectiveRedactions = maskSet,
        };
    }

    private static MessageRenderContext ApplyWholeMessage(MessageRenderContext ctx)
    {
        // Everything that could show message content beside the body is cleared, and the attached
        // set is rebuilt with no spans so later stages see only the whole-message flag.
        return ctx with
        {
            Content = WholeMessageSlug,
            ReplyToContent = null,
            ReplyToSenderName = null,
            ReplyToFormattedDateTime = null,
            IsReply = false,
            AttachmentMedia = Array.Empty<MediaAttachmentContext>(),
            AttachmentCount = 0,
            ContactCards = Array.Empty<ContactCardContext>(),
            LinkPreviews = Array.Empty<LinkPreviewContext>(),
            DetectedUrls = Array.Empty<string>(),
            ContentIsUrlOnly = false,
            EditHistory = null,
            IsEdited = false,
            Reactions = Array.Empty<ReactionContext>(),
            ReactionDetails = null,
            BalloonImageBytes = null,
            BalloonBundleId = null,
            EffectiveRedactions = new EffectiveRedactionSet(
                ctx.MessageId,
                true,
                Array.Empty<RedactionSpan>(),
                null),
        };
    }

    /// <summary>
    /// Overwrites each character covered by the supplied spans with the lowercase mask glyph.
    /// Out-of-range / negative endpoints are clamped so a stale overlay against a shorter
    /// body does not throw.
    /// </summary>
    public static string ApplySpansToText(
        string text,
        IReadOnlyList<RedactionSpan> spans)
    {
        // Null or empty text comes back unchanged.
        if (string.IsNullOrEmpty(text) || spans.Count == 0)
        {
            return text;
        }

        char[] chars = text.ToCharArray();
        foreach (RedactionSpan span in spans)
        {
            // Clamping keeps stale spans from throwing; a span whose end is not past its start
            // masks nothing. Overlapping spans simply remask the same characters.
            int start = Math.Max(0, span.Start);
            int end = Math.Min(chars.Length, span.End);
            for (int i = start; i < end; i++)
            {
                chars[i] = MaskGlyph;
            }
        }

        return new string(chars);
    }
}
