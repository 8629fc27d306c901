using System.Globalization;
using System.Linq;
using System.Text;

namespace WeltaVio.Core.Diagnostics;

public static class DiagnosticsHarvestReport
{
    public const string FileNamePrefix = "diagnostics-";

    public const string FileNameExtension = ".txt";

    /// <summary>
    /// Seconds precision with an invariant culture, so 2024-03-05 14:07:09 gives
    /// "diagnostics-20240305-140709.txt"; two reports written within the same second share a name.
    /// </summary>
    public static string FileName(DateTime timestampUtc)
    {
        return FileNamePrefix
            + timestampUtc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
            + FileNameExtension;
    }

    /// <summary>
    /// Keys a consumer of the report is expected to parse. Each line is
    /// "&lt;key&gt; &lt;value&gt;" terminated by CRLF.
    ///
    /// - app / svc / root / msgs / chats / atts / dbmb / total / extract / p:
    ///   lines of the umbrella report body below its sentinel line.
    /// - b &lt;phase&gt;=&lt;seconds&gt;: every backup phase timing, longest first,
    ///   slug-cased per phase name (lowercase, ASCII alnum-or-dash).
    /// - s &lt;phase&gt;=&lt;seconds&gt;: every sub-phase timing, longest first,
    ///   same slug-casing rule as b.
    /// - rows &lt;stage&gt;=&lt;count&gt;: rows processed per stage.
    /// - rps &lt;stage&gt;=&lt;rate&gt;: count over the seconds of the phase with the
    ///   same name, for stages whose phase has a positive timing.
    /// - slow &lt;name&gt;=&lt;worst-ms&gt;ms:&lt;count&gt;: one line per slow query name,
    ///   slowest first.
    /// - warn no-phase-timings-resolved: emitted when the summary carries
    ///   neither phase nor sub-phase timings.
    /// - started / ended: UTC ISO-8601 (yyyy-MM-ddTHH:mm:ssZ), present
    ///   when the run facts carry started/ended times.
    /// - wall / unaccounted: wall-clock seconds from start to end and
    ///   the slice of it no phase span accounts for (both omitted unless
    ///   both times are known and the end is after the start).
    /// - bytes received=N / files received=N: payload bytes and files
    ///   received, when positive.
    /// - span &lt;phase&gt;=&lt;started-iso&gt;/&lt;ended-iso&gt;[:x&lt;visits&gt;]: one line per
    ///   phase span, slug-cased, sorted by start time; the suffix appears
    ///   when the phase was visited more than once.
    /// - mbps: wire megabytes received per second of the in-progress spans.
    /// - isfull: 1 for a full backup, 0 otherwise, when known.
    /// </summary>
    public static readonly string[] Keys =
    [
        "app", "svc", "root", "msgs", "chats", "atts", "dbmb", "total",
        "extract", "b", "p", "s", "rows", "rps", "slow", "warn",
        "started", "ended", "wall", "unaccounted", "span",
        "bytes", "files", "mbps", "isfull"
    ];

    /// <summary>
    /// Assemble the harvest report text: the umbrella report's lines below
    /// its sentinel, every backup and sub-phase timing, a warn line when no
    /// phase timings resolved, then the run facts, spans, row counts,
    /// rates, slow queries and, when present, the database environment
    /// body.
    /// </summary>
    /// <returns>
    /// The assembled text.
    /// </returns>
    public static string Build(DiagnosticsHarvestInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var builder = new StringBuilder();

        builder.Append(Uncapped(input.Summary));

        if (input.Summary.PhaseTimings.Count == 0
            && input.Summary.SubPhaseTimings.Count == 0)
        {
            Append(builder, "warn", "no-phase-timings-resolved");
        }

        AppendRunFacts(builder, input.RunFacts, input.PhaseSpans);
        AppendSpans(builder, input.PhaseSpans);
        AppendRowCounts(builder, input.PhaseRowCounts);
        AppendRates(builder, input.Summary.PhaseTimings, input.PhaseRowCounts);
        AppendSlowQueries(builder, input.SlowQueries);

        DatabaseEnvironmentSnapshot? environment = input.Environment;
        if (environment is not null)
        {
            builder.Append(DatabaseEnvironmentReport.BuildBody(environment));
        }

        return builder.ToString();
    }

    /// <summary>
    /// The uncapped rendering: the umbrella report body built without its
    /// backup and sub-phase timings, cut after the sentinel line, followed
    /// by every b= and s= line from the same summary.
    /// </summary>
    private static string Uncapped(ExtractionDiagnosticsInput summary)
    {
        // The umbrella body is rendered with both lists emptied so its own capped timing lines
        // never appear; every b and s line is then appended from the unmodified summary below.
        string umbrella = ExtractionDiagnosticsReport.BuildBody(
            summary with
            {
                BackupPhaseTimings = [],
                SubPhaseTimings = [],
            });

        const string sentinel = "--- please describe the problem above this line ---";
        const string crlf = "\r\n";
        // If the sentinel is absent, IndexOf returns -1 and the Substring start points past where
        // the body begins, so the slice no longer starts at the first line below the sentinel.
        int sentinelIndex = umbrella.IndexOf(sentinel, StringComparison.Ordinal);

        var extension = new StringBuilder();
        // Skips the sentinel and the CRLF that ends it, so the extension begins with the first key
        // line rather than a blank line.
        extension.Append(umbrella.Substring(sentinelIndex + sentinel.Length + crlf.Length));
        AppendTimings(extension, "b", summary.BackupPhaseTimings);
        AppendTimings(extension, "s", summary.SubPhaseTimings);

        return extension.ToString();
    }

    private static void AppendTimings(
        StringBuilder builder,
        string prefix,
        IReadOnlyList<ExtractionPhaseTiming> timings)
    {
        // Longest first, so a reader sees the dominant phase at the top; equal durations keep
        // their input order.
        foreach (ExtractionPhaseTiming timing in
            timings.OrderByDescending(timing => timing.DurationSeconds))
        {
            Append(
                builder,
                prefix,
                Slug(timing.PhaseName) + "=" + Num(timing.DurationSeconds));
        }
    }

    private static void AppendRowCounts(
        StringBuilder builder,
        IReadOnlyList<ExtractionPhaseTiming> rowCounts)
    {
        // Row counts travel in ExtractionPhaseTiming, so DurationSeconds holds the row count here,
        // not seconds.
        foreach (ExtractionPhaseTiming rowCount in rowCounts)
        {
            Append(
                builder,
                "rows",
                Slug(rowCount.PhaseName) + "=" + Num(rowCount.DurationSeconds));
        }
    }

    private static void AppendRunFacts(
        StringBuilder builder,
        BackupRunFacts? facts,
        IReadOnlyList<PhaseSpanRecord> spans)
    {
        if (facts is null)
        {
            return;
        }

        if (facts.StartedUtc is { } startedUtc)
        {
            Append(builder, "started", Iso(startedUtc));
        }

        if (facts.EndedUtc is { } endedUtc)
        {
            Append(builder, "ended", Iso(endedUtc));
        }

        // Wall-clock from start to end, and the slice of it no phase span
        // accounts for (span time clamped to the run window).
        if (facts.StartedUtc is { } runStartedUtc
            && facts.EndedUtc is { } runEndedUtc
            && runEndedUtc > runStartedUtc)
        {
            // Truncated to whole seconds; the guard above ensures wall is at least zero.
            var wall = (long)(runEndedUtc - runStartedUtc).TotalSeconds;
            Append(builder, "wall", Num(wall));
            // Each span is clamped to the run window first, so time outside the run is not
            // counted.
            double covered = spans.Sum(
                span => Overlap(
                    span.StartedUtc,
                    span.EndedUtc,
                    runStartedUtc,
                    runEndedUtc));
            // Spans that overlap each other are summed twice, so covered can exceed wall and the
            // unaccounted value can go negative.
            Append(builder, "unaccounted", Num(wall - (long)covered));
        }

        if (facts.BytesReceived > 0)
        {
            Append(builder, "bytes", "received=" + Num(facts.BytesReceived));
        }

        if (facts.FilesReceived > 0)
        {
            Append(builder, "files", "received=" + Num(facts.FilesReceived));
        }

        if (facts.WireBytesReceived > 0)
        {
            Append(builder, "wirebytes", "received=" + Num(facts.WireBytesReceived));
        }

        if (facts.WireBytesWritten > 0)
        {
            Append(builder, "wirebytes", "written=" + Num(facts.WireBytesWritten));
        }

        if (facts.WireFilesReceived > 0)
        {
            Append(builder, "wirefiles", "received=" + Num(facts.WireFilesReceived));
        }

        // Only spans whose phase name contains "InProgress", in any case, count as transfer time;
        // their durations are summed unclamped, then truncated to whole seconds.
        var transferSeconds = (long)spans
            .Where(span => span.PhaseName.Contains("InProgress", StringComparison.OrdinalIgnoreCase))
            .Sum(span => (span.EndedUtc - span.StartedUtc).TotalSeconds);
        // Both guards keep the division off zero and drop the line when nothing arrived on the
        // wire.
        if (facts.WireBytesReceived > 0 && transferSeconds > 0)
        {
            Append(
                builder,
                "mbps",
                Num(facts.WireBytesReceived / 1024 / 1024 / transferSeconds));
        }

        if (facts.IsFullBackup is { } isFull)
        {
            Append(builder, "isfull", isFull ? "1" : "0");
        }
    }

    private static void AppendSpans(
        StringBuilder builder,
        IReadOnlyList<PhaseSpanRecord> spans)
    {
        // Sorted by start time so the spans read as a timeline; the :x suffix is added only for
        // phases visited more than once.
        foreach (PhaseSpanRecord span in spans.OrderBy(s => s.StartedUtc))
        {
            string visits = span.Visits > 1 ? ":x" + Num(span.Visits) : string.Empty;
            Append(
                builder,
                "span",
                $"{Slug(span.PhaseName)}={Iso(span.StartedUtc)}/{Iso(span.EndedUtc)}{visits}");
        }
    }

    private static string Iso(DateTime value)
    {
        // Formats the value as it is with a literal Z and no time zone conversion, so callers must
        // pass UTC values.
        return value.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    private static double Overlap(
        DateTime spanStart,
        DateTime spanEnd,
        DateTime windowStart,
        DateTime windowEnd)
    {
        // Intersection of the span with the window; disjoint or inverted ranges yield 0 rather
        // than a negative length.
        DateTime clampedStart = spanStart > windowStart ? spanStart : windowStart;
        DateTime clampedEnd = spanEnd < windowEnd ? spanEnd : windowEnd;
        return clampedEnd > clampedStart ? (clampedEnd - clampedStart).TotalSeconds : 0.0;
    }

    private static void AppendSlowQueries(
        StringBuilder builder,
        IReadOnlyList<SlowQueryOccurrence> slowQueries)
    {
        foreach (SlowQueryOccurrence occurrence in
            slowQueries.OrderByDescending(q => q.DurationMs))
        {
            Append(
                builder,
                "slow",
                $"{Slug(occurrence.QueryName)}={Num(occurrence.DurationMs)}ms:{Num(occurrence.Occurrences)}");
        }
    }

    private static void AppendRates(
        StringBuilder builder,
        IReadOnlyList<ExtractionPhaseTiming> phaseTimings,
        IReadOnlyList<ExtractionPhaseTiming> rowCounts)
    {
        // Keyed by the raw phase name, not the slug, so a row count finds its rate only when the
        // two names match exactly; a repeated phase name keeps the last timing.
        var timings = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (ExtractionPhaseTiming t in phaseTimings)
        {
            timings[t.PhaseName] = t.DurationSeconds;
        }

        foreach (ExtractionPhaseTiming rowCount in rowCounts)
        {
            if (timings.TryGetValue(
                    rowCount.PhaseName,
                    out long seconds)
                && seconds > 0)
            {
                Append(
                    builder,
                    "rps",
                    Slug(rowCount.PhaseName)
                        + "=" + Num(rowCount.DurationSeconds / seconds));
            }
        }
    }

    private static void Append(StringBuilder builder, string key, string value)
    {
        // Every line ends in CRLF whatever the platform, matching the format consumers parse.
        builder.Append(key).Append(' ').Append(value).Append("\r\n");
    }

    private static string Num(long value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    private static string Slug(string name)
    {
        // Lowercases ASCII letters and digits and collapses each run of other characters into one
        // dash, with none at the start or end: "Read Chats (2)" becomes "read-chats-2".
        var builder = new StringBuilder(name.Length);
        bool pendingSeparator = false;

        foreach (char c in name)
        {
            if (char.IsAsciiLetterOrDigit(c))
            {
                if (pendingSeparator && builder.Length > 0)
                {
                    builder.Append('-');
                }

                pendingSeparator = false;
                builder.Append(char.ToLowerInvariant(c));
            }
            else
            {
                pendingSeparator = true;
            }
        }

        // A name with no ASCII letters or digits becomes "unnamed", so the key never has an empty
        // name before the "=".
        return builder.Length == 0 ? "unnamed" : builder.ToString();
    }
}
