using System.Globalization;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// Pure classification of the observed AssociatedMessageGuid encodings, kept
/// in Service because Service does not reference WeltaVio.Backup and must
/// stay stable against what the device contains.
/// </summary>
internal static class ReactionEncodingClassifier
{
    /// <summary>
    /// Extract the Unicode emoji token recorded in an AssociatedMessageGuid,
    /// or null if the string carries no usable token.
    /// </summary>
    public static string? ExtractEmojiFromAssociatedGuid(string associatedGuid)
    {
        // 1) U+0000-NNNN: bare Unicode form.
        if (associatedGuid.StartsWith("U+", StringComparison.OrdinalIgnoreCase))
        {
            // Looks for the colon only from index 2, so the hex runs from after "U+" up to the
            // first colon. "U+1F60A:…" gives 😊.
            var colon = associatedGuid.IndexOf(':', 2);
            if (colon > 2)
            {
                var hex = associatedGuid[2..colon];
                // Parsing can succeed but still throw in ConvertFromUtf32 for a surrogate or
                // out-of-range code point.
                if (int.TryParse(hex, NumberStyles.HexNumber, null, out var codepoint))
                {
                    return char.ConvertFromUtf32(codepoint);
                }
            }
        }

        // 2) {emoji}:p:{...}/{guid}: thread reply.
        if (!associatedGuid.StartsWith("p:", StringComparison.Ordinal) &&
            !associatedGuid.StartsWith("bp:", StringComparison.Ordinal) &&
            associatedGuid.Contains(":p:"))
        {
            var idx = associatedGuid.IndexOf(':');
            if (idx > 0)
            {
                // Takes everything before the first colon, e.g. "👍:p:2/ABC" gives "👍". This also
                // returns non-emoji prefixes such as "g".
                var prefix = associatedGuid[..idx];
                if (!string.IsNullOrWhiteSpace(prefix))
                {
                    return prefix;
                }
            }
        }

        // 3) {emoji}:bp:{guid}: backup-plugin thread reply
        if (!associatedGuid.StartsWith("bp:", StringComparison.Ordinal) &&
            associatedGuid.Contains(":bp:"))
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

        return null;
    }

    /// <summary>
    /// True for the guid shapes that carry a bare message-guid reference
    /// (<c>p:&lt;guid&gt;</c> positional, <c>bp:&lt;guid&gt;</c> base-prefixed
    /// — no emoji and no <c>N:</c> prefix).
    /// </summary>
    public static bool IsBareReference(string associatedGuid) =>
        associatedGuid.StartsWith("p:", StringComparison.Ordinal) ||
        associatedGuid.StartsWith("bp:", StringComparison.Ordinal);
}
