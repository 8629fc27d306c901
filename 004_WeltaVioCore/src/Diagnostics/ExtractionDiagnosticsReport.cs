using System.Text;

namespace WeltaVio.Core.Diagnostics;

/// <summary>
/// Produces the pre-populated issue template shown when a person reports a problem from
/// the diagnostics screen. Apart from the version lines, every value here is a size, a
/// count, or a timing.
///
/// The one exception deserves to be stated plainly, because it is the whole reason this
/// class exists as its own thing: the storage root arrives shortened. Reporting the raw
/// path would name the person's Windows account and show where their message store lives.
/// Shortening is a transformation, not a filter - the original never leaves this method,
/// and no caller can reach it.
/// </summary>
public static class ExtractionDiagnosticsReport
{
    /// <summary>
    /// The line the issue template starts with, kept byte-identical across renders so a
    /// maintainer scanning an issue can find the block immediately. Changing this string
    /// is a format break; add lines, do not edit them.
    /// </summary>
    public const string Separator = "--- please describe the problem above this line ---";

    // A run can legitimately have dozens of sub-phases. The template ends up in a
    // clipboard and then in a chat reply, so it carries the slowest ones and counts the
    // rest.
    private const int MaxSubPhaseRows = 12;

    // Phase count is bounded by the pipeline's stage list; kept at parity with the
    // sub-phase limit.
    private const int MaxPhaseRows = 12;

    /// <summary>
    /// Shortens a storage root to its recognizable tail. Returns "unknown" for null or
    /// empty input rather than throwing - this runs from a button click handler, and a
    /// diagnostic helper that crashes on the one machine missing a value is not helping.
    /// </summary>
    public static string ShapeStorageRoot(string? storageRoot)
    {
        if (string.IsNullOrWhiteSpace(storageRoot))
        {
            return "unknown";
        }

        var normalized = storageRoot.Replace('/', '\\');

        // A known root is matched ANYWHERE in the path, not only as a prefix, because
        // users genuinely run this app out of a synced-documents folder - an exact prefix
        // check would report such a person's root as the generic "custom".
        foreach (var (segment, token) in KnownRootSegments)
        {
            var start = normalized.IndexOf(segment, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                continue;
            }

            var rest = normalized[(start + segment.Length)..].Trim('\\');
            if (rest.Length == 0)
            {
                return token;
            }

            // One level below the known root is shown; anything deeper is elided so no
            // further path components are reported.
            return rest.Contains('\\') ? token + "\\..." : token + "\\" + rest;
        }

        // A path this method cannot classify is reported as "custom" rather than
        // verbatim, which would reintroduce the very leak this method exists to close.
        if (normalized.Length < 2 || normalized[1] != ':')
        {
            return "custom";
        }

        // A drive-shaped path keeps only its drive letter.
        return $@"{char.ToUpperInvariant(normalized[0])}:\...";
    }

    public static string BuildBody(ExtractionDiagnosticsInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var builder = new StringBuilder();

        // Two blank lines, not one, so a person's own description typed at the top of
        // the box stays clearly apart from the separator when the template is pasted.
        builder.Append("\r\n\r\n").Append(Separator).Append("\r\n");

        Append(builder, "app", input.AppVersion);
        Append(builder, "svc", input.ServiceVersion ?? "unavailable");
        Append(builder, "root", input.StorageRootShape);

        AppendIfMeasured(builder, "msgs", input.MessageCount);
        AppendIfMeasured(builder, "chats", input.ChatCount);
        AppendIfMeasured(builder, "atts", input.AttachmentCount);

        Append(builder, "dbmb", Num(input.DatabaseSizeBytes / (1024L * 1024L)));

        // Two totals deliberately: total is the pipeline's own wall clock; extract is the
        // summed user-visible phase time. Sub-phases are not added in, since they run
        // inside phase time and would be counted twice.
        Append(builder, "total", Num(input.TotalRunSeconds));
        Append(builder, "extract", Num(input.PhaseTimings.Sum(t => t.DurationSeconds)));

        // Backup phases carry their own prefix so they are never mistaken for an
        // extraction phase.
        AppendTimings(builder, "b", input.BackupPhaseTimings, MaxPhaseRows);
        AppendTimings(builder, "p", input.PhaseTimings, MaxPhaseRows);

        AppendTimings(builder, "s", input.SubPhaseTimings, MaxSubPhaseRows);

        return builder.ToString();
    }

    private static void AppendTimings(
        StringBuilder builder,
        string prefix,
        IReadOnlyList<ExtractionPhaseTiming> timings,
        int maxRows)
    {
        if (timings.Count == 0)
        {
            return;
        }

        // Slowest first, because when this template is pasted into a chat or an issue
        // the recipient needs the expensive phases, not the pipeline's own order.
        foreach (var timing in timings.OrderByDescending(t => t.DurationSeconds).Take(maxRows).ToList())
        {
            Append(builder, prefix, $"{Slug(timing.PhaseName)}={Num(timing.DurationSeconds)}");
        }

        if (timings.Count > maxRows)
        {
            Append(builder, prefix, "+" + Num(timings.Count - maxRows) + "more");
        }
    }

    private static void Append(StringBuilder builder, string key, string value)
    {
        builder.Append(key).Append(' ').Append(value).Append("\r\n");
    }

    private static void AppendIfMeasured(StringBuilder builder, string key, long? value)
    {
        if (value is long measured)
        {
            Append(builder, key, Num(measured));
        }
    }

    private static string Num(long value)
    {
        return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    // The phase name is a dictionary key chosen by callers, so it cannot be trusted to
    // already look like a compact token.
    private static string Slug(string name)
    {
        var builder = new StringBuilder(name.Length);
        var pendingSeparator = false;
        foreach (var character in name)
        {
            if (char.IsAsciiLetterOrDigit(character))
            {
                if (pendingSeparator && builder.Length > 0)
                {
                    builder.Append('-');
                }

                pendingSeparator = false;
                builder.Append(char.ToLowerInvariant(character));
            }
            else
            {
                // One separator per run, not per character - `p0/detect` and
                // `p0 / detect` should read the same, not as `p0-detect` vs `p0--detect`.
                pendingSeparator = true;
            }
        }

        return builder.Length > 0 ? builder.ToString() : "unnamed";
    }

    // Data roots this app writes to, matched case-insensitively AND anywhere inside the
    // path rather than as an exact prefix.
    private static readonly (string Segment, string Token)[] KnownRootSegments =
    [
        (@"\AppData\Local\", "%LOCALAPPDATA%"),
        (@"\AppData\Roaming\", "%APPDATA%"),
        (@"\ProgramData\", "%PROGRAMDATA%"),
    ];
}

#pragma warning disable CA1812 // sealed records are instantiated by callers
/// <summary>
/// Summary of the selected print page setup for the report body. Carries only stable
/// choices - never measured widths or renderer internals.
/// </summary>
public sealed record PageSetupSummary(
    string PageSize,
    string Orientation,
    string ColumnLayout,
    float MarginInches);
#pragma warning restore CA1812

/// <summary>
/// Outcome of a preview render pass. Totals only - the attempted count is the denominator
/// a user needs next to the failed count. PageCount defaults to zero wherever the preview
/// has not yet paginated.
/// </summary>
public sealed record PreviewRenderInfo(
    IReadOnlyList<RenderFailure> Failures,
    int TotalMessagesAttempted,
    int PageCount = 0);

/// <summary>
/// Per-message rendering failure of one render pass. Fields are shape metadata -
/// timestamps, flags, counts, type codes, the exception's type and message, and a
/// stack excerpt.
/// </summary>
#pragma warning disable CA1812 // sealed records are instantiated by callers
public sealed record RenderFailure
{
    public required int MessageIndex { get; init; }

    public required string MessageId { get; init; }

    public required DateTime MessageDateUtc { get; init; }

    public required bool IsSent { get; init; }

    public required int AttachmentCount { get; init; }

    public required IReadOnlyList<string> AttachmentMimeTypes { get; init; }

    public required string BalloonBundleId { get; init; }

    public required int? MessageType { get; init; }

    public required int? AssociatedMessageType { get; init; }

    public required int AttributedBodyLength { get; init; }

    public required int PayloadDataLength { get; init; }

    public required bool HasReplyTo { get; init; }

    public required bool HasThreadOriginator { get; init; }

    public required int ContentLength { get; init; }

    public required string ExceptionType { get; init; }

    public required string ExceptionMessage { get; init; }

    public required string StackTraceExcerpt { get; init; }
}
#pragma warning restore CA1812
