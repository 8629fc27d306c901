using WeltaVio.Core.Models.Redaction;
namespace WeltaVio.Core.Redaction;

/// <summary>
/// Pure helper: merges a raw span list into a non-overlapping, sorted set.
///
/// Rules, in order:
/// <list type="number">
///   <item>Sort by Start ascending (ties: shorter End first).</item>
///   <item>Merge adjacent + overlapping spans into one covering both ranges.</item>
///   <item>When two spans with different Sources merge, the merged span takes
///         <see cref="RedactionSource.Trust"/>.</item>
/// </list>
///
/// Lists of zero or one span are returned unchanged.
/// </summary>
public static class RedactionSpanMerger
{
    public static IReadOnlyList<RedactionSpan> Merge(IReadOnlyList<RedactionSpan> spans)
    {
        // A list of zero or one span is returned as the same instance, not a copy.
        if (spans.Count <= 1) return spans;

        var sorted = spans
            .OrderBy(s => s.Start)
            .ThenBy(s => s.End)
            .ToList();

        var filtered = new List<RedactionSpan>(sorted.Count);
        var cur = sorted[0];

        for (var i = 1; i < sorted.Count; i++)
        {
            var next = sorted[i];
            // Using <= rather than < merges spans that only touch, so [0,5) and [5,9) become
            // [0,9).
            if (next.Start <= cur.End)
            {
                // Merge — extend cur over next's range.
                var mergedEnd = Math.Max(cur.End, next.End);
                // Once Trust enters a merge chain, it stays Trust for the rest of that merged
                // span.
                var strongerSource = cur.Source == next.Source ? cur.Source : RedactionSource.Trust;
                // Prefer the first non-null MarkId.
                var markId = cur.MarkId ?? next.MarkId;
                cur = new RedactionSpan(cur.Start, mergedEnd, strongerSource, markId);
            }
            else
            {
                filtered.Add(cur);
                cur = next;
            }
        }

        // The last open span is never added inside the loop, so it must be flushed here.
        filtered.Add(cur);

        return filtered;
    }
}
