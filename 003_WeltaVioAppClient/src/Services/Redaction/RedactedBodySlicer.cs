using System;
using System.Collections.Generic;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>A slice of message body, either plain text or an opaque redaction run.</summary>
/// <param name="Text">The slice's text.</param>
/// <param name="IsRedacted">True for a redaction run.</param>
/// <param name="IsManualSource">
/// True when a <see cref="IsRedacted"/> run is a manual selection span; other runs keep the neutral mask.
/// </param>
internal readonly record struct RedactedBodyRun(string Text, bool IsRedacted, bool IsManualSource = false);

/// <summary>
/// Splits a message body into plain runs and opaque redaction runs for rendering.
/// <para>
/// Slicing is by CHARACTER index. Spans are clamped to the body; empty spans and spans that start
/// before the end of the previous redaction run are skipped.
/// </para>
/// <para>
/// <b>Fallback-masked bodies.</b> A body without spans is split at its <c>█</c> runs, which render as
/// redaction runs; everything else stays plain.
/// </para>
/// </summary>
internal static class RedactedBodySlicer
{
    /// <summary>
    /// The redaction body mask — U+2588 FULL BLOCK.
    /// </summary>
    internal const char RedactionMaskChar = '\u2588';

    /// <summary>
    /// Splits <paramref name="body"/> at the redaction spans of <paramref name="spans"/> (ordered,
    /// non-overlapping, <c>[Start, End)</c>).
    /// <para>
    /// With no spans the body is split at its <c>█</c> runs instead; a body without any <c>█</c>
    /// slices to one plain run.
    /// </para>
    /// </summary>
    internal static IReadOnlyList<RedactedBodyRun> Slice(
        string body,
        IReadOnlyList<RedactionSpanDto>? spans
    )
    {
        if (string.IsNullOrEmpty(body))
        {
            return [];
        }

        if (spans is null || spans.Count == 0)
        {
            return SplitOnMaskChar(body);
        }

        var runs = new List<RedactedBodyRun>();
        var cursor = 0;

        foreach (var span in spans)
        {
            // Clamping lets spans that run partly outside the body still mask the part inside it.
            // For example, a span of (-3, 4) on a 10-char body masks [0, 4).
            var start = Math.Max(0, span.Start);
            var end = Math.Min(body.Length, span.End);
            if (end <= start || start >= body.Length)
            {
                continue;
            }

            // Any gap before the span becomes a plain run, so the concatenated runs reproduce the
            // body without overlap.
            if (start > cursor)
            {
                runs.Add(new RedactedBodyRun(body.Substring(cursor, start - cursor), false));
            }

            // A span that starts before the cursor overlaps the previous run and is dropped whole,
            // even if it extends past that run.
            if (start >= cursor)
            {
                runs.Add(new RedactedBodyRun(
                    body.Substring(start, end - start), true, RedactionSpanSources.IsManual(span.Source)));
                cursor = end;
            }
        }

        // Whatever follows the last accepted span is emitted as a final plain run.
        if (cursor < body.Length)
        {
            runs.Add(new RedactedBodyRun(body.Substring(cursor), false));
        }

        return runs;
    }

    /// <summary>
    /// Splits a spanless body at the maximal <c>█</c> runs: those runs slice as redaction runs,
    /// everything else as plain runs, in order. A body without any <c>█</c> returns the original body
    /// as ONE plain run.
    /// </summary>
    private static IReadOnlyList<RedactedBodyRun> SplitOnMaskChar(string body)
    {
        // This fast path returns the body as-is, with no per-character scan or allocation.
        if (!body.Contains(RedactionMaskChar, StringComparison.Ordinal))
        {
            return [new RedactedBodyRun(body, false)];
        }

        var runs = new List<RedactedBodyRun>();
        var cursor = 0;

        while (cursor < body.Length)
        {
            // A maximal run of ONE class: every mask character together, or every plain one together.
            var maskRun = body[cursor] == RedactionMaskChar;
            var start = cursor;
            while (cursor < body.Length && (body[cursor] == RedactionMaskChar) == maskRun)
            {
                cursor++;
            }

            runs.Add(new RedactedBodyRun(body.Substring(start, cursor - start), maskRun));
        }

        return runs;
    }
}
