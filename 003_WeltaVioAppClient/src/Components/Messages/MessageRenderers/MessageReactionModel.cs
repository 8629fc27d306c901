using System.Text.Json;

namespace WeltaVio.App.Client.Components.Messages.MessageRenderers;

/// <summary>One tapback pill: <paramref name="Key"/> is the emoji glyph or reaction shortcode,
/// <paramref name="Count"/> its tally, <paramref name="OwnerSentCount"/> how many of those the owner sent.</summary>
internal readonly record struct ReactionPill(string Key, int Count, int OwnerSentCount)
{
    internal ReactionPill(string key, int count)
        : this(key, count, 0)
    {
    }

    internal bool IsOwnerSent => OwnerSentCount > 0;

    /// <summary>
    /// Never negative for pills built by ParseSummary, which clamps the owner share to the count.
    /// </summary>
    internal int OtherSentCount => Count - OwnerSentCount;
}

/// <summary>Pure helpers for the Reactions MessageFamily: tapback
/// (<c>associatedMessageType</c> 2000-2007) detection and glyph mapping, plus the
/// reaction summary parser.</summary>
internal static class MessageReactionModel
{
    /// <summary>
    /// Inclusive range; IsTapback and TapbackGlyph must agree on 2000 to 2007.
    /// </summary>
    private const int TapbackAddLow = 2000;
    private const int TapbackAddHigh = 2007;

    /// <summary>
    /// True when the message is a tapback add — a reaction that lands as its own row rather than
    /// a summary on an existing message.
    /// </summary>
    internal static bool IsTapback(int? associatedMessageType)
        => associatedMessageType is >= TapbackAddLow and <= TapbackAddHigh;

    /// <summary>
    /// Maps a tapback <c>associatedMessageType</c> (2000-2007) to its glyph; null for anything else.
    /// </summary>
    internal static string? TapbackGlyph(int? associatedMessageType) => associatedMessageType switch
    {
        2000 => "❤\uFE0F",
        2001 => "👍",
        2002 => "👎",
        2003 => "😂",
        2004 => "‼\uFE0F",
        2005 => "❓",
        2006 => "🧡",
        2007 => "🙂",
        _ => null,
    };

    internal static IReadOnlyList<ReactionPill> ParseSummary(string? reactionSummary)
        => ParseSummary(reactionSummary, null);

    /// <summary>
    /// Parses the reaction summary — a JSON object mapping reaction keys to tallies,
    /// either glyph keys (<c>{"👍": 3}</c>) or name keys (<c>{"thumbs up": 3}</c>) — and takes the
    /// owner's share of each key from the sender summary. Unreadable input yields no pills, not a throw.
    /// </summary>
    internal static IReadOnlyList<ReactionPill> ParseSummary(string? reactionSummary, string? reactionSenderSummary)
    {
        var counts = ParseCountsByKey(reactionSummary);
        // An empty or unreadable summary gives no pills, and the sender summary is not parsed at
        // all.
        if (counts.Count == 0)
        {
            return Array.Empty<ReactionPill>();
        }

        var ownerCounts = ParseCountsByKey(reactionSenderSummary);
        var pills = new List<ReactionPill>(counts.Count);
        foreach (var (key, count) in counts)
        {
            // Owner share is clamped into 0..count; e.g. count 3 and owner 5 gives 3, so
            // OtherSentCount is 0.
            var ownerSent = ownerCounts.TryGetValue(key, out var owned)
                ? Math.Clamp(owned, 0, Math.Max(count, 0))
                : 0;
            pills.Add(new ReactionPill(key, count, ownerSent));
        }

        return pills;
    }

    private static Dictionary<string, int> ParseCountsByKey(string? json)
    {
        // Keys match by ordinal comparison, so the sender summary must use the same key form
        // (glyph or name) as the main summary.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(json))
        {
            return counts;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return counts;
            }

            foreach (var property in document.RootElement.EnumerateObject())
            {
                // A non-numeric tally, or one outside int range, counts as a single reaction.
                var count = property.Value.ValueKind == JsonValueKind.Number
                    && property.Value.TryGetInt32(out var n)
                    ? n
                    : 1;
                // A repeated key keeps its last tally.
                counts[property.Name] = count;
            }
        }
        catch (JsonException)
        {
            // A parse failure partway through discards any counts already read, so partial JSON
            // never gives partial pills.
            counts.Clear();
        }

        return counts;
    }
}
