#nullable enable

using System;
using System.Collections.Generic;

namespace WeltaVio.App.Client.Services;

// Parses a search snippet string into alternating plain/highlighted runs: the
// backend wraps each match in the literal <b></b> marker pair, which is
// stripped here and turned into IsHighlight runs. A trailing open marker with
// no close never swallows the remainder of the text: the rest becomes one
// highlighted run.
internal static class HighlightSnippet
{
    private const string OpenTag = "<b>";
    private const string CloseTag = "</b>";

    internal readonly record struct Segment(string Text, bool IsHighlight);

    internal static IReadOnlyList<Segment> Parse(string? snippet)
    {
        // Both null and empty input yield an empty list rather than a single empty run.
        if (string.IsNullOrEmpty(snippet))
        {
            return [];
        }

        var segments = new List<Segment>();
        var position = 0;
        var highlighting = false;
        while (position < snippet.Length)
        {
            // Only the marker matching the current state is searched for: a stray </b> in plain
            // text, or an extra <b> inside a highlight, stays as literal text.
            var markerIndex = highlighting
                ? snippet.IndexOf(CloseTag, position, StringComparison.Ordinal)
                : snippet.IndexOf(OpenTag, position, StringComparison.Ordinal);
            if (markerIndex < 0)
            {
                AppendRun(segments, snippet[position..], highlighting);
                break;
            }

            // Adjacent markers such as <b></b> produce no run, so an empty match leaves no
            // zero-length segment.
            if (markerIndex > position)
            {
                AppendRun(segments, snippet[position..markerIndex], highlighting);
            }

            // For example, "a<b>x</b>c" yields "a" plain, "x" highlighted and "c" plain.
            position = markerIndex + (highlighting ? CloseTag.Length : OpenTag.Length);
            highlighting = !highlighting;
        }

        return segments;
    }

    private static void AppendRun(
        List<Segment> segments,
        string text,
        bool isHighlight)
    {
        // Runs are never empty, but two runs of the same kind are not merged.
        if (text.Length > 0)
        {
            segments.Add(new Segment(text, isHighlight));
        }
    }
}
