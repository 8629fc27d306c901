/*
 * Turns a message's reactions into two kinds of render nodes. The first is a strip of pills, one
 * per grouped ReactionContext, each with a hover list of individual reactors. The second is a
 * timestamp-ordered list of numbered paragraphs, one per ReactionDetail. Both paths classify a
 * reaction by ranges of its AssociatedMessageType from RenderConstants and share
 * StandardTapbackVocabulary for the past-tense verb. The strip path needs the keys from
 * ResolveReactionDetailKey to equal ReactionContext.Emoji for hover lists to attach. The paragraph
 * path needs MessageRenderContext.MessageIndex to be set.
 */
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// Shared builder for reaction-section nodes: the reaction pill strip and the
/// numbered per-reaction paragraphs, plus small helpers
/// (BuildReactionParagraph, ExtractEmojiGlyph).
/// </summary>
internal static class ReactionParagraphBuilder
{
    public static ITemplateNode BuildReactionStrip(
        IReadOnlyList<ReactionContext> reactions,
        ReactionDetailLevel detailLevel,
        float metaFontSize,
        string backgroundColor,
        string foregroundColor,
        string borderColor,
        IReadOnlyDictionary<string, byte[]>? emojiPngsByGlyph,
        IReadOnlyList<ReactionDetail>? reactionDetails = null)
    {
        // Built once per strip so that every pill reuses the same lookup; it is null when there
        // are no details, and then every pill gets a null reactor list.
        var reactorsByKey = BuildReactorsByKey(reactionDetails);
        var pills = reactions.Select(r =>
        {
            // Examples: Emoji "👍" with Count 3 at the default level gives "👍 3", with Count 1 just
            // "👍"; Full uses DisplayLabel, or Emoji when that is null; Minimal replaces the label
            // with a dot.
            string label = detailLevel switch
            {
                ReactionDetailLevel.Full => r.DisplayLabel ?? r.Emoji,
                ReactionDetailLevel.Minimal => "●",
                _ => r.Count > 1 ? $"{r.Emoji} {r.Count}" : r.Emoji,
            };
            var thumbnail = ResolveEmojiThumbnail(r.Emoji, emojiPngsByGlyph);
            IReadOnlyList<ReactionReactor>? hover = null;
            // Lookup is ordinal on r.Emoji, so a pill only receives reactors when its Emoji
            // matches the bucket key exactly, e.g. "love" for a standard tapback or "🌟 cat" for a
            // Genmoji.
            if (reactorsByKey != null && reactorsByKey.TryGetValue(r.Emoji, out var bucket))
                hover = bucket;
            return new ReactionPillNode(
                Emoji: r.Emoji,
                Count: r.Count,
                DisplayLabel: label,
                BackgroundColor: backgroundColor,
                Font: new FontSpec("Segoe UI", metaFontSize, foregroundColor),
                FixedSize: detailLevel == ReactionDetailLevel.Minimal ? metaFontSize + 4f : null,
                ThumbnailData: thumbnail,
                ThumbnailWidth: 0f,
                ThumbnailHeight: 0f,
                BorderColor: borderColor,
                Reactors: hover,
                OwnerSentCount: Math.Clamp(r.OwnerSentCount, 0, r.Count));
        }).ToList();

        return new ReactionStrip(pills);
    }

    /// <summary>
    /// Build a lookup from reaction key → list of individual reactors.
    /// </summary>
    private static Dictionary<string, List<ReactionReactor>>? BuildReactorsByKey(
        IReadOnlyList<ReactionDetail>? reactionDetails)
    {
        if (reactionDetails == null || reactionDetails.Count == 0)
            return null;

        var map = new Dictionary<string, List<ReactionReactor>>(StringComparer.Ordinal);
        foreach (var d in reactionDetails)
        {
            string? key = ResolveReactionDetailKey(d);
            // Details with no resolvable key are dropped from the hover data rather than grouped
            // under an empty key.
            if (string.IsNullOrEmpty(key))
                continue;
            // Standard tapbacks (2000–2005) get a verb such as "Liked"; every other type uses the
            // short description, which may be null.
            string? verb = d.AssociatedMessageType is >= RenderConstants.StandardTapbackMin
                                                        and <= RenderConstants.StandardTapbackMax
                ? StandardTapbackVocabulary(d.AssociatedMessageType)
                : d.EmojiImageShortDescription;
            // Buckets keep the order in which details arrive here; no sorting by timestamp happens
            // on this path.
            if (!map.TryGetValue(key, out var bucket))
            {
                bucket = new List<ReactionReactor>();
                map[key] = bucket;
            }
            bucket.Add(new ReactionReactor(
                d.SenderDisplayName,
                verb,
                d.UtcTimestamp));
        }
        return map;
    }

    private static byte[]? ResolveEmojiThumbnail(string emoji, IReadOnlyDictionary<string, byte[]>? emojiPngsByGlyph)
    {
        // Tries the exact reaction string first, then the glyph before the first space, so "🌟
        // Genmoji" can fall back to a blob stored under "🌟"; zero-length blobs count as missing.
        if (emojiPngsByGlyph is null || emojiPngsByGlyph.Count == 0)
            return null;
        if (emojiPngsByGlyph.TryGetValue(emoji, out byte[]? blob) && blob.Length > 0)
            return blob;
        string bare = ExtractEmojiGlyph(emoji);
        // ExtractEmojiGlyph returns the same instance when nothing was cut, so the reference check
        // skips a repeated lookup of the same key.
        if (!ReferenceEquals(bare, emoji)
            && emojiPngsByGlyph.TryGetValue(bare, out byte[]? blob2)
            && blob2.Length > 0)
            return blob2;
        return null;
    }

    public static string ExtractEmojiGlyph(string emoji)
    {
        if (string.IsNullOrEmpty(emoji))
            return emoji;
        // A space at index 0 or no space leaves the input whole; only a space after at least one
        // character splits it.
        int spaceIdx = emoji.IndexOf(' ');
        return spaceIdx > 0 ? emoji.Substring(0, spaceIdx) : emoji;
    }

    /// <summary>
    /// Maps a ReactionDetail to the bucket key it contributes under:
    /// standard tapbacks use the lowercase tapback name ("love" / "like" / …);
    /// Genmoji use "🌟 " + desc; anything else uses the emoji itself.
    /// </summary>
    private static string? ResolveReactionDetailKey(ReactionDetail d)
    {
        // Examples: 2000 gives "love", 2005 gives "question", 2007 with description " cat " gives
        // "🌟 cat", 2007 with a blank description gives "🌟 Genmoji"; any other type, removals
        // included, falls back to Emoji, or null when that is empty.
        return d.AssociatedMessageType switch
        {
            RenderConstants.StandardTapbackMin + 0 => "love",
            RenderConstants.StandardTapbackMin + 1 => "like",
            RenderConstants.StandardTapbackMin + 2 => "dislike",
            RenderConstants.StandardTapbackMin + 3 => "laugh",
            RenderConstants.StandardTapbackMin + 4 => "emphasize",
            RenderConstants.StandardTapbackMin + 5 => "question",
            RenderConstants.GenmojiReactionType => string.IsNullOrWhiteSpace(d.EmojiImageShortDescription)
                ? "🌟 Genmoji"
                : "🌟 " + d.EmojiImageShortDescription!.Trim(),
            _ => string.IsNullOrEmpty(d.Emoji) ? null : d.Emoji,
        };
    }

    /// <summary>
    /// Only 2000–2005 have a verb; any other value gives "Unknown".
    /// </summary>
    private static string StandardTapbackVocabulary(int amt) => amt switch
    {
        RenderConstants.StandardTapbackMin + 0 => "Loved",
        RenderConstants.StandardTapbackMin + 1 => "Liked",
        RenderConstants.StandardTapbackMin + 2 => "Disliked",
        RenderConstants.StandardTapbackMin + 3 => "Laughed",
        RenderConstants.StandardTapbackMin + 4 => "Emphasized",
        RenderConstants.StandardTapbackMin + 5 => "Questioned",
        _ => "Unknown",
    };

    public static ReactionParagraph BuildReactionParagraph(
        string locator,
        string text,
        float fontSize,
        byte[]? thumbnailData = null,
        float thumbnailWidth = 0f,
        float thumbnailHeight = 0f,
        string? prefix = null,
        string? sender = null,
        string? label = null)
    {
        // The font size is floored at 8, so a requested 6 renders at 8 while 11 stays 11.
        float size = MathF.Max(fontSize, 8f);
        return new ReactionParagraph(
            locator,
            text,
            new FontSpec("Segoe UI", size, "#8E8E93"),
            thumbnailData,
            thumbnailWidth,
            thumbnailHeight,
            prefix,
            sender,
            label);
    }

    /// <summary>
    /// Build 1..N reaction paragraphs for a message - one per ReactionDetail,
    /// ordered by timestamp and numbered (¶N.r1, ¶N.r2, ...).
    /// </summary>
    public static IReadOnlyList<ReactionParagraph> BuildReactionParagraphs(
        MessageRenderContext ctx, float metaFontSize)
    {
        var details = ctx.ReactionDetails;
        // The null-forgiving Value throws InvalidOperationException if MessageIndex is null, so
        // callers must set it before asking for paragraphs.
        int parentN = ctx.MessageIndex!.Value;
        // OrderBy is a stable sort, so reactions with equal timestamps keep their input order and
        // their numbering stays repeatable.
        var ordered = details
            .OrderBy(d => d.UtcTimestamp)
            .ToList();
        var paragraphs = new List<ReactionParagraph>(ordered.Count);
        for (int ri = 0; ri < ordered.Count; ri++)
        {
            var detail = ordered[ri];
            int reactionN = ri + 1;
            // Numbering starts at 1, e.g. the second reaction on message 12 gets "¶12.r2".
            string locator = $"¶{parentN}.r{reactionN}";

            (string text, byte[]? thumb, float thumbW, float thumbH, string prefix, string sender, string label)
                = ComposeReactionLine(detail, parentN, locator, ctx);

            paragraphs.Add(BuildReactionParagraph(
                locator: locator,
                text: text,
                fontSize: metaFontSize,
                thumbnailData: thumb,
                thumbnailWidth: thumbW,
                thumbnailHeight: thumbH,
                prefix: prefix,
                sender: sender,
                label: label));
        }
        return paragraphs.AsReadOnly();
    }

    private readonly record struct ReactionLineParts(
        string Text,
        byte[]? Thumb,
        float ThumbW,
        float ThumbH,
        string Prefix,
        string Sender,
        string Label);

    /// <summary>
    /// Compose the "X verb Y" line for a reaction, branching on
    /// tapback / sticker / Genmoji / custom emoji / removed.
    /// </summary>
    private static ReactionLineParts ComposeReactionLine(
        ReactionDetail detail, int parentN, string locator, MessageRenderContext ctx)
    {
        // An empty or null sender name is shown as "(unresolved)" so the line never has a blank
        // actor.
        string senderName = string.IsNullOrEmpty(detail.SenderDisplayName)
            ? "(unresolved)"
            : detail.SenderDisplayName;
        string ts = FormatReactionTimestamp(detail.UtcTimestamp);

        int msgType = detail.AssociatedMessageType;
        // The order of these checks matters: 2007 lies inside the custom-emoji range 2006–2999, so
        // the sticker and Genmoji test must run before the custom range or Genmoji would be
        // labelled as custom emoji.
        if (msgType >= RenderConstants.StandardTapbackMin && msgType <= RenderConstants.StandardTapbackMax)
        {
            string verb = StandardTapbackVocabulary(msgType);
            string prefix = locator + " — " + ts + " — Reaction — ";
            return new ReactionLineParts(prefix + senderName + " — " + verb, null, 0f, 0f, prefix, senderName, verb);
        }

        if (msgType == RenderConstants.StickerReactionType || msgType == RenderConstants.GenmojiReactionType)
            return ComposeStickerReactionLine(detail, parentN, locator, ctx, senderName, ts);

        if (msgType >= RenderConstants.CustomEmojiReactionMin && msgType <= RenderConstants.CustomEmojiReactionMax)
        {
            string label = string.IsNullOrEmpty(detail.Emoji)
                ? "[custom emoji — unrecognized]"
                : UnicodeCodepointLookup.FormatForensic(detail.Emoji);
            string prefix = locator + " — " + ts + " — Reaction — ";
            return new ReactionLineParts(prefix + senderName + " — " + label, null, 0f, 0f, prefix, senderName, label);
        }

        if (msgType >= RenderConstants.StandardTapbackRemovalMin && msgType <= RenderConstants.StandardTapbackRemovalMax)
        {
            // Removal codes map back to their base tapback, e.g. 3002 − 1000 = 2002, giving the
            // label "previously Disliked".
            int baseAmt = msgType - RenderConstants.TapbackRemovalOffset;
            string verb = StandardTapbackVocabulary(baseAmt);
            string prefix = locator + " — " + ts + " — Reaction REMOVED — ";
            string label = $"previously {verb}";
            return new ReactionLineParts(prefix + senderName + " — " + label, null, 0f, 0f, prefix, senderName, label);
        }

        // Any type outside the handled ranges, e.g. 1001 or 4000, is still listed, with its raw
        // number in the label.
        string unknown = $"[unknown type {msgType}]";
        string p = locator + " — " + ts + " — Reaction — ";
        return new ReactionLineParts(p + senderName + " — " + unknown, null, 0f, 0f, p, senderName, unknown);
    }

    private static ReactionLineParts ComposeStickerReactionLine(
        ReactionDetail detail, int parentN, string locator,
        MessageRenderContext ctx, string senderName, string ts)
    {
        ReactionStickerRenderData? stickerData = null;
        // Sticker data is matched by the reaction's Guid; a missing dictionary or entry leads to a
        // text-only line with no thumbnail.
        if (ctx.StickerRenderDataByReactionGuid != null
            && ctx.StickerRenderDataByReactionGuid.TryGetValue(detail.Guid, out var sd))
        {
            stickerData = sd;
        }

        string? desc = detail.EmojiImageShortDescription;
        string prefix = locator + " — " + ts + " — Reaction — ";

        if (stickerData == null)
        {
            // A description marks the line as Genmoji even without image data; with no description
            // it is treated as a plain sticker.
            string label = !string.IsNullOrEmpty(desc)
                ? "[Genmoji: \"" + desc + "\" — image unavailable]"
                : "[sticker thumbnail unavailable]";
            return new ReactionLineParts(prefix + senderName + " — " + label, null, 0f, 0f, prefix, senderName, label);
        }

        string hashFull = stickerData.Sha256Hex;
        // Hashes are cut to the first StickerHashShortLength (8) characters and followed by "…";
        // shorter strings are shown whole.
        string hashShort = hashFull.Length >= RenderConstants.StickerHashShortLength
            ? hashFull.Substring(0, RenderConstants.StickerHashShortLength)
            : hashFull;
        string meta = string.IsNullOrEmpty(stickerData.FileName) ? "sticker" : stickerData.FileName;
        // The original pixel size is shown, e.g. "512×512", while the thumbnail's own width and
        // height are what go into the paragraph for layout.
        string dims = $"{stickerData.OriginalWidth}×{stickerData.OriginalHeight}";
        string labelSuffix = !string.IsNullOrEmpty(desc)
            ? "[Genmoji: \"" + desc + "\" — inline thumbnail]"
            : "[inline thumbnail]";
        string combinedLabel = $"{labelSuffix} (SHA-256: {hashShort}…, {meta}, {dims})";

        return new ReactionLineParts(
            prefix + senderName + " — " + combinedLabel,
            ThumbnailBlobStore.Load(stickerData.ThumbnailFilePath),
            stickerData.ThumbnailWidth, stickerData.ThumbnailHeight,
            prefix, senderName, combinedLabel);
    }

    /// <summary>
    /// The value is formatted as given, with no time-zone conversion, using invariant culture,
    /// abbreviated month, a 12-hour clock with AM/PM and a literal " UTC" suffix.
    /// </summary>
    private static string FormatReactionTimestamp(DateTime utc) =>
        utc.ToString("MMM d, yyyy h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture) + " UTC";
}
