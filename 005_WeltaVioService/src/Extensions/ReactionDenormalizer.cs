/*
 * Splits a message list into standalone reactions and regular messages, and only the regular ones
 * are returned. Each reaction is matched to the regular message whose IosGuid equals the parent
 * guid resolved from its AssociatedMessageGuid. Its glyph is then counted for that target. Counts
 * are kept once for all reactions and again for sent ones only. Each target's counts are
 * serialized to JSON and keyed by the target's MessageId.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using WeltaVio.Service.Models;
using WeltaVio.Service.Repositories;

namespace WeltaVio.Service.Extensions;

internal static class ReactionDenormalizer
{
    private const int ReactionMessageType = 2;

    /// <summary>
    /// Shared read-only empty map, returned whenever there is nothing to override.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyOverrides =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public static ReactionDenormalizationResult Denormalize(IReadOnlyList<MessageData> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);

        var reactions = new List<MessageData>();
        var regular = new List<MessageData>(messages.Count);
        foreach (var m in messages)
        {
            if (IsStandaloneReaction(m)) reactions.Add(m);
            else regular.Add(m);
        }

        // With no reactions, the guid index and counting are skipped entirely.
        if (reactions.Count == 0)
            return new ReactionDenormalizationResult(regular, EmptyOverrides, EmptyOverrides);

        var byGuid = new Dictionary<string, MessageData>(StringComparer.Ordinal);
        foreach (var m in regular)
        {
            // Null or empty guids are not indexed, and for a duplicate guid the first regular
            // message wins.
            if (m.IosGuid is { Length: > 0 } g && !byGuid.ContainsKey(g)) byGuid[g] = m;
        }

        var countsByTarget = new Dictionary<MessageData, Dictionary<string, int>>();
        var senderCountsByTarget = new Dictionary<MessageData, Dictionary<string, int>>();

        foreach (var r in reactions)
        {
            var parentId = ReactionAssociatedGuid.ResolveParentIosGuid(r.AssociatedMessageGuid);
            if (string.IsNullOrEmpty(parentId)) continue;
            if (!byGuid.TryGetValue(parentId, out var target)) continue;
            // A target that already carries a non-blank ReactionSummary keeps it, so its reactions
            // are ignored.
            if (!string.IsNullOrWhiteSpace(target.ReactionSummary)) continue;

            var glyph = TapbackGlyph(r.AssociatedMessageType);
            if (glyph is null) continue;

            if (!countsByTarget.TryGetValue(target, out var counts))
            {
                counts = new Dictionary<string, int>(StringComparer.Ordinal);
                countsByTarget[target] = counts;
            }
            // Two reactions of type 2001 and one of 2000 on the same target give the counts 👍→2
            // and ❤️→1.
            counts[glyph] = counts.TryGetValue(glyph, out var c2) ? c2 + 1 : 1;

            // Sent reactions are counted a second time in a separate map, so the sender map is a
            // subset of the full one.
            if (r.IsSent)
            {
                if (!senderCountsByTarget.TryGetValue(target, out var senderCounts))
                {
                    senderCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                    senderCountsByTarget[target] = senderCounts;
                }
                senderCounts[glyph] = senderCounts.TryGetValue(glyph, out var sc) ? sc + 1 : 1;
            }
        }

        var overrides = Serialize(countsByTarget);
        var senderOverrides = Serialize(senderCountsByTarget);
        return new ReactionDenormalizationResult(regular, overrides, senderOverrides);
    }

    private static IReadOnlyDictionary<string, string> Serialize(
        Dictionary<MessageData, Dictionary<string, int>> countsByTarget)
    {
        var overrides = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (target, counts) in countsByTarget)
        {
            if (counts.Count == 0) continue;
            // If two targets share a MessageId, the later one overwrites the earlier.
            overrides[target.MessageId] = JsonSerializer.Serialize(counts);
        }

        return overrides.Count == 0 ? EmptyOverrides : overrides;
    }

    private static bool IsStandaloneReaction(MessageData m)
    {
        // Both the reaction type and a non-empty associated guid are required.
        return m.MessageType == ReactionMessageType && !string.IsNullOrEmpty(m.AssociatedMessageGuid);
    }

    /// <summary>
    /// Null or any value outside 2000–2007 yields null, which drops the reaction.
    /// </summary>
    private static string? TapbackGlyph(int? associatedMessageType) => associatedMessageType switch
    {
        2000 => "❤️",
        2001 => "👍",
        2002 => "👎",
        2003 => "😂",
        2004 => "‼️",
        2005 => "❓",
        2006 => "🧡",
        2007 => "🙂",
        _ => null
    };
}

/// <summary>
/// The override maps are keyed by target MessageId and hold serialized glyph counts.
/// </summary>
internal sealed record ReactionDenormalizationResult(
    IReadOnlyList<MessageData> Messages,
    IReadOnlyDictionary<string, string> SummaryOverrides,
    IReadOnlyDictionary<string, string> SenderSummaryOverrides);
