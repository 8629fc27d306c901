using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>
/// Builds the effective per-message redaction overlay the chat rail renders. The resolved
/// spans are normalized, then the active rules are re-applied to each message body and the
/// matches are coalesced with the spans already present. The merge is idempotent: re-running
/// it with the same inputs changes nothing (overlapping/touching spans coalesce). Manual spans
/// win where they overlap a rule span — see <see cref="MergeSpans"/>.
/// </summary>
internal static class RedactionSpanResolver
{
    /// <summary>
    /// Overlays each message's rule matches onto the resolved map, producing one canonical
    /// coalesced, non-overlapping span set per message (<see cref="MergeSpans"/>). A
    /// whole-message redaction stays whole-message.
    /// </summary>
    public static IReadOnlyDictionary<string, EffectiveRedactionSetDto> Merge(
        IReadOnlyDictionary<string, EffectiveRedactionSetDto> resolved,
        IReadOnlyList<RedactionRuleDto> rules,
        IReadOnlyList<RedactionMessageBody> bodies)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(bodies);

        // Only enabled rules with a non-empty pattern are applied; a disabled rule or empty
        // pattern never adds a span, even when the body contains matching text.
        var activeRules = rules
            .Where(r => r.Enabled && !string.IsNullOrEmpty(r.Pattern))
            .ToList();

        // Ordinal keys, so message ids that differ only by case stay separate entries.
        var merged = new Dictionary<string, EffectiveRedactionSetDto>(StringComparer.Ordinal);
        foreach (var (messageId, set) in resolved)
        {
            merged[messageId] = set with
            {
                // Normalize so existing spans cannot double-stack.
                Spans = MergeSpans(set.Spans),
            };
        }
        // Re-apply the active rules to the message bodies; with none there is nothing to add.
        if (activeRules.Count == 0)
        {
            return merged;
        }

        foreach (var body in bodies)
        {
            var content = body.BodyText;
            if (string.IsNullOrEmpty(content))
            {
                continue;
            }

            // A missing entry leaves existing null; the message then gets a fresh set built only
            // from rule spans.
            merged.TryGetValue(body.MessageId, out var existing);
            // Whole-message redaction owns the bubble — there is no span to add.
            if (existing is not null && existing.WholeMessageRedacted)
            {
                continue;
            }

            var ruleSpans = CollectRuleSpans(content, activeRules);
            if (ruleSpans.Count == 0)
            {
                continue;
            }

            // Combine ALL spans (existing + rule) in one list, then ONE coalesce pass — the
            // result is non-overlapping by construction. Existing spans come first so their
            // source/mark attribution survives an equal-boundary tie.
            IReadOnlyList<RedactionSpanDto> combined = existing is null
                ? ruleSpans
                : existing.Spans.Concat(ruleSpans).ToArray();
            var coalesced = MergeSpans(combined);

            // A message that had no resolved entry gets a new set with WholeMessageRedacted false
            // and no further metadata.
            merged[body.MessageId] = existing is null
                ? new EffectiveRedactionSetDto(body.MessageId, false, coalesced, null)
                : existing with { Spans = coalesced };
        }

        return merged;
    }

    /// <summary>
    /// Message ids the chat rail must repaint: every id among <paramref name="bodies"/> with a
    /// non-empty effective redaction set in <paramref name="resolved"/>.
    /// </summary>
    public static IReadOnlyList<string> RedactedMessageIds(
        IReadOnlyDictionary<string, EffectiveRedactionSetDto> resolved,
        IReadOnlyList<RedactionMessageBody> bodies)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        ArgumentNullException.ThrowIfNull(bodies);

        var ids = new List<string>();
        foreach (var body in bodies)
        {
            // A body with no entry in the resolved map is never reported, even if its text would
            // match a rule.
            if (!resolved.TryGetValue(body.MessageId, out var set))
            {
                continue;
            }

            if (set.WholeMessageRedacted || set.Spans.Count > 0)
            {
                ids.Add(body.MessageId);
            }
        }

        return ids;
    }

    private static List<RedactionSpanDto> CollectRuleSpans(
        string content,
        List<RedactionRuleDto> activeRules)
    {
        var spans = new List<RedactionSpanDto>();
        foreach (var rule in activeRules)
        {
            var options = rule.CaseInsensitive
                ? RegexOptions.IgnoreCase
                : RegexOptions.None;

            // The pattern is escaped, so a rule matches its text literally; "a.b" matches only
            // "a.b", not "axb".
            var escaped = Regex.Escape(rule.Pattern);
            var pattern = rule.WholeWord
                ? ApplyWordBoundaries(escaped, rule.Pattern)
                : escaped;

            try
            {
                foreach (Match match in Regex.Matches(content, pattern, options))
                {
                    // A zero-length match would give an empty span that MergeSpans drops anyway,
                    // so it is skipped here.
                    if (match.Length > 0)
                    {
                        spans.Add(new RedactionSpanDto(
                            match.Index,
                            match.Index + match.Length,
                            RedactionSpanSources.Rule));
                    }
                }
            }
            catch (RegexParseException)
            {
                // A malformed rule never breaks the render.
            }
        }

        return spans;
    }

    private static string ApplyWordBoundaries(string escaped, string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return escaped;
        }

        var prefix = IsWordCharacter(raw[0]) ? @"\b" : string.Empty;
        var suffix = IsWordCharacter(raw[^1]) ? @"\b" : string.Empty;
        return prefix + escaped + suffix;
    }

    private static bool IsWordCharacter(char c) => char.IsLetterOrDigit(c) || c == '_';

    private static IReadOnlyList<RedactionSpanDto> MergeSpans(
        IReadOnlyList<RedactionSpanDto> spans)
    {
        // Empty or inverted spans (End <= Start) are dropped before sorting. Sorting by Start,
        // then End, lets a single forward pass coalesce everything.
        var ordered = spans
            .Where(s => s.End > s.Start)
            .OrderBy(s => s.Start)
            .ThenBy(s => s.End)
            .ToList();

        // Zero or one span needs no coalescing; an empty input returns an empty list.
        if (ordered.Count <= 1)
        {
            return ordered;
        }

        var merged = new List<RedactionSpanDto>(ordered.Count);
        var current = ordered[0];
        for (var i = 1; i < ordered.Count; i++)
        {
            var next = ordered[i];
            // Touching spans merge as well as overlapping ones: [0,5) and [5,9) become [0,9).
            if (next.Start <= current.End)
            {
                // Overlap/adjacent. Equal sources keep that source; otherwise a manual span
                // wins the overlap, and two differing non-manual sources attribute to a manual
                // span. The mark link carries over from the earliest span that has one.
                var source = string.Equals(current.Source, next.Source, StringComparison.Ordinal)
                    ? current.Source
                    : RedactionSpanSources.IsManual(current.Source)
                        ? current.Source
                        : RedactionSpanSources.IsManual(next.Source)
                            ? next.Source
                            : RedactionSpanSources.ManualSpan;
                // Because the list is sorted, current.Start is already the smallest start; only
                // the end can grow. For example, [2,8) and [4,6) give [2,8).
                current = new RedactionSpanDto(
                    current.Start,
                    Math.Max(current.End, next.End),
                    source,
                    MarkId: current.MarkId ?? next.MarkId);
            }
            else
            {
                merged.Add(current);
                current = next;
            }
        }

        merged.Add(current);
        return merged;
    }
}

/// <summary>
/// The span sources (<see cref="RedactionSpanDto.Source"/>) — a manual span stores "ManualSpan"
/// or "Manual", a rule span "Rule" — so the rail can tell an operator's manual redaction from an
/// auto-policy one.
/// </summary>
internal static class RedactionSpanSources
{
    /// <summary>The source a rule-matched span carries.</summary>
    internal const string Rule = "Rule";

    /// <summary>The source a manual span carries (as does the shorter "Manual" alias).</summary>
    internal const string ManualSpan = "ManualSpan";

    /// <summary>The shorter of the two manual-span sources, accepted as an alias.</summary>
    internal const string ManualShort = "Manual";

    /// <summary>True for a manual (operator-saved) span, matched ordinally.</summary>
    internal static bool IsManual(string source)
        => string.Equals(source, ManualSpan, StringComparison.Ordinal)
            || string.Equals(source, ManualShort, StringComparison.Ordinal);
}
