using System.Globalization;
using System.Text.RegularExpressions;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// Stable rendering key for reaction summary rows. Mirrors the Forensics
/// project's <c>PillKeyResolver</c>: AssociatedMessageType 2006/2007 store
/// <c>p:2/{guid}</c> in AssociatedMessageGuid, so the emoji must come from
/// the message content (<c>Reacted 🔥 to …</c>) instead of being split off
/// the guid (which collapsed every distinct custom emoji onto one pill).
/// </summary>
internal static class ReactionPillKeyResolver
{
    private const int CustomEmojiReactionType = 2006;
    private const int GenmojiReactionType = 2007;

    /// <summary>Sentinel pill key for Genmoji rows.</summary>
    private const string GenmojiPillSentinel = "🌟";

    /// <summary>
    /// The guid is parsed first because its placeholder result drives the Custom Emoji branch.
    /// Genmoji rows ignore the parse.
    /// </summary>
    public static string? Resolve(string associatedGuid, int associatedType, string? content, string? description)
    {
        var emoji = ExtractEmojiFromAssociatedGuid(associatedGuid, associatedType);
        // The placeholder is the exact fallback string built in ExtractEmojiFromAssociatedGuid, so
        // both must stay the same.
        var isPlaceholder = emoji == $"[emoji:{associatedType}]";

        if (associatedType == GenmojiReactionType)
        {
            if (!string.IsNullOrWhiteSpace(description))
            {
                return $"{GenmojiPillSentinel} {description.Trim()}";
            }

            return "🌟 Genmoji";
        }

        // A Custom Emoji row whose guid carries no token returns null rather than the placeholder.
        // This keeps rows without readable content out of a shared placeholder pill.
        if (associatedType == CustomEmojiReactionType && isPlaceholder)
        {
            var contentEmoji = ExtractEmojiFromContent(content);
            if (!string.IsNullOrEmpty(contentEmoji))
            {
                return contentEmoji;
            }

            return null;
        }

        // Non-custom types may return the "[emoji:N]" placeholder as their pill key.
        return emoji;
    }

    private static string? ExtractEmojiFromContent(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        // The match is anchored at the start, so only content beginning "Reacted " matches. Group
        // 1 is one run of non-space characters.
        var match = ReactedContentEmojiRegex.Match(content);
        return match.Success && !string.IsNullOrWhiteSpace(match.Groups[1].Value)
            ? match.Groups[1].Value
            : null;
    }

    /// <summary>
    /// Unlike ReactionEncodingClassifier, the thread-reply shapes are checked before "U+", and a
    /// miss returns a placeholder instead of null.
    /// </summary>
    private static string? ExtractEmojiFromAssociatedGuid(string associatedGuid, int associatedType)
    {
        // Thread-reply descriptors carry the emoji BEFORE the ':'.
        if (!associatedGuid.StartsWith("p:") && !associatedGuid.StartsWith("bp:") && associatedGuid.Contains(":p:"))
        {
            var idx = associatedGuid.IndexOf(':');
            if (idx > 0)
            {
                var prefix = associatedGuid[..idx];
                if (!string.IsNullOrWhiteSpace(prefix))
                {
                    return prefix;
                }
            }
        }

        if (!associatedGuid.StartsWith("bp:") && associatedGuid.Contains(":bp:"))
        {
            var idx = associatedGuid.IndexOf(':');
            if (idx > 0)
            {
                var prefix = associatedGuid[..idx];
                if (!string.IsNullOrWhiteSpace(prefix))
                {
                    return prefix;
                }
            }
        }

        // Bare Unicode form: U+0000-NNNN:<guid>
        if (associatedGuid.StartsWith("U+", StringComparison.OrdinalIgnoreCase))
        {
            var colon = associatedGuid.IndexOf(':', 2);
            if (colon > 2)
            {
                var hex = associatedGuid[2..colon];
                if (int.TryParse(hex, NumberStyles.HexNumber, null, out var codepoint))
                {
                    return char.ConvertFromUtf32(codepoint);
                }
            }
        }

        // This placeholder groups unparsed rows into one pill per type, e.g. "[emoji:2006]".
        return $"[emoji:{associatedType}]";
    }

    // Reaction content reads: `Reacted {emoji} to "{quoted}"`.
    private static readonly Regex ReactedContentEmojiRegex = new Regex(
        @"^Reacted\s+(\S+)\s+to\s+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
