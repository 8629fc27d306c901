using Microsoft.Extensions.Logging;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// Service mirror of <c>WeltaVio.Backup.Models.MessageReaction.ResolveReactionEmoji</c> /
/// <c>ResolveAssociatedEmoji</c>. The repositories cannot reuse the Backup
/// type, so this resolver keeps both code paths in lockstep. Covering the
/// full AssociatedMessageType range here is what prevents
/// <c>g:NNNN:p:2/guid</c> from leaking to the UI.
/// </summary>
internal sealed class ReactionEmojiResolver
{
    // Standard Tapback family 2000–2005: base = associatedType - 2000.
    // Order: LOVE, LIKE, DISLIKE, LAUGH, EMPHASIS, QUESTION.
    private static readonly string[] StandardTapbackGlyphs =
    {
        "❤\uFE0F", "\U0001F44D", "\U0001F44E", "\U0001F602", "‼\uFE0F", "❓",
    };

    // Apple's Genmoji AssociatedMessageType. Unlike Custom Emoji (2006), many
    // Genmoji reaction rows omit the glyph from AssociatedMessageGuid entirely,
    // so those must resolve before treating a blind 2006/2007 guid as a token.
    private const int GenmojiAssociatedMessageType = 2007;

    private readonly ILogger? _logger;

    public ReactionEmojiResolver(ILogger? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Resolve a reaction's user-visible emoji.
    ///
    ///   AssociatedMessageType 2000–2005 → one of the six Tapback constants.
    ///   AssociatedMessageType 1000 / 3000–3005                 → null; no emoji text
    ///     available, callers render a placeholder.
    ///   AssociatedMessageType 2007 (Genmoji)                          → null so callers like <see cref="ReactionPillKeyResolver.Resolve"/> can
    ///     use the message Description / "🌟 Genmoji" label instead.
    ///   AssociatedMessageType 2006 (Custom Emoji) up to 2999            → parse the emoji out of the targeted guid (whose shape varies:
    ///     bare <c>U+1F60A:1E166E17-…</c>, or <c>{emoji}:p:2/guid</c> and
    ///     <c>{emoji}:bp:guid</c> descriptors for thread replies and
    ///     backup-plugin rows), then fall back to the reaction content.
    ///   AssociatedMessageType above 3005            → parse the emoji out of the targeted guid.
    ///   Anything unresolved            → null, and logs a Warning.
    /// </summary>
    public string? ResolveEmoji(string associatedGuid, int associatedType, string? content)
    {
        // Standard tapbacks (2000–2005) own a fixed glyph set that must win
        // over the guid parse, so the type digits at the front of the guid
        // are never taken for a Custom Emoji token.
        if (associatedType >= 2000 && associatedType <= 2005)
        {
            // Safe because the range check above keeps the index within 0 to 5, the array's
            // length.
            return StandardTapbackGlyphs[associatedType - 2000];
        }

        // Must be checked before the 2006–2999 and above-3005 branches, or 3000–3005 would reach
        // the guid parse.
        if (associatedType == 1000 || (associatedType >= 3000 && associatedType <= 3005))
        {
            return null;
        }

        // Checked before the 2006–2999 range, which also contains 2007.
        if (associatedType == GenmojiAssociatedMessageType)
        {
            return null;
        }

        if (associatedType is >= 2006 and <= 2999)
        {
            var extracted = ReactionEncodingClassifier.ExtractEmojiFromAssociatedGuid(associatedGuid);
            if (extracted != null)
            {
                return extracted;
            }

            // Custom Emoji rows may omit both the glyph in the guid and any
            // recognizable pattern; the real glyph then sits in the message body.
            return ExtractEmojiFromReactionContent(content);
        }

        if (associatedType > 3005)
        {
            var extracted = ReactionEncodingClassifier.ExtractEmojiFromAssociatedGuid(associatedGuid);
            if (extracted != null)
            {
                return extracted;
            }
        }

        // Reached by types below 2000, 1001–1999, and types above 3005 whose guid gives nothing.
        // Custom Emoji rows return before this and never log.
        if (_logger is not null)
        {
            _logger.LogWarning(
                "Unknown reaction AssociatedMessageType {AssociatedType} (guid sample: {GuidSample}). Reaction will fall back to placeholder text.",
                associatedType,
                associatedGuid.Length > 32 ? associatedGuid[..32] + "…" : associatedGuid);
        }

        return null;
    }

    /// <summary>
    /// Recover the emoji a reaction targets from the quoted reaction
    /// content. Sparse rows may omit the emoji from their guid; content is
    /// the last resort before a blank pill.
    /// </summary>
    internal static string? ExtractEmojiFromReactionContent(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        var firstQuote = content.IndexOfAny(ReactionContentReferenceQuotes);
        // Zero counts as a miss too: a quote at index 0 leaves no room for a glyph before it.
        if (firstQuote <= 0)
        {
            return null;
        }

        // The glyph precedes the opening quote mark. Skip the verb words
        // ("Reacted", "Reacted with the", …) — they are
        // letter/space/punctuation runs — stopping at the first surrogate,
        // emoji, or pictographic/format symbol.
        var scriptIndex = firstQuote - 1;
        // First skips the whitespace between the glyph and the quote.
        while (scriptIndex >= 0 && char.IsWhiteSpace(content[scriptIndex]))
        {
            scriptIndex--;
        }

        // Walks left over letters, digits, spaces and punctuation until it hits a symbol or
        // surrogate, which is taken as the glyph's last character. E.g. "Reacted 🔥 “hi”" stops on
        // the low surrogate of 🔥.
        while (scriptIndex >= 0)
        {
            var c = content[scriptIndex];
            if (!char.IsHighSurrogate(c)
                && !char.IsLowSurrogate(c)
                && (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c) || char.IsPunctuation(c)))
            {
                scriptIndex--;
            }
            else
            {
                break;
            }
        }

        if (scriptIndex < 0)
        {
            return null;
        }

        var scriptEnd = scriptIndex + 1;
        // If the stop landed on a high surrogate, the low half after it is included so the pair is
        // not split.
        if (scriptIndex + 1 < content.Length
            && char.IsHighSurrogate(content[scriptIndex])
            && char.IsLowSurrogate(content[scriptIndex + 1]))
        {
            scriptEnd = scriptIndex + 2;
        }

        var scriptStart = scriptIndex;
        // Extends left over further non-letter, non-space characters to keep multi-part emoji such
        // as ZWJ sequences and variation selectors. Surrogate pairs are stepped over as one unit.
        while (scriptStart > 0)
        {
            var previous = content[scriptStart - 1];
            if (char.IsWhiteSpace(previous) || char.IsLetterOrDigit(previous))
            {
                break;
            }

            scriptStart--;
            if (char.IsLowSurrogate(previous)
                && scriptStart > 0
                && char.IsHighSurrogate(content[scriptStart - 1]))
            {
                scriptStart--;
            }
        }

        if (scriptEnd <= scriptStart)
        {
            return null;
        }

        var emoji = content[scriptStart..scriptEnd];
        return string.IsNullOrWhiteSpace(emoji) ? null : emoji;
    }

    // Reaction content wraps the reaction target in plain or typographic
    // quote marks: Reacted "text", Reacted “👍”, Reacted «👍», …
    private static readonly char[] ReactionContentReferenceQuotes = ['"', '“', '”', '«', '»', '„'];
}
