using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using WeltaVio.Core.Forensics;
using WeltaVio.Core.Rendering;

namespace WeltaVio.Core.Diagnostics;

/// <summary>
/// Formats a <see cref="RenderFailureReportInput"/> as a plain-text
/// triage bundle.
///
/// Reuses the existing <see cref="ForensicReportFormatter"/>'s
/// <c>HashShort</c> for the device fingerprint so a UDID appears as
/// the same short hash in both forensic and render-failure reports
/// — support workflows can match the two when triaging.
///
/// Privacy contract: the rendered text never carries message bodies,
/// sender names, phone numbers / email addresses, attachment paths,
/// or absolute file system paths. Only structural identifiers and
/// engine-internal exception metadata that is already present in-
/// app from the catch site.
/// </summary>
public sealed class RenderFailureReportFormatter : IRenderFailureReportFormatter
{
    /// <summary>Number of rows surfaced in the "Failure distribution"
    /// rollup. The long tail collapses into a "(other)" row so a
    /// support reader sees the dominant root causes without
    /// scrolling through every type name.</summary>
    public const int FailureRollupMaxRows = 10;

    /// <summary>Cap on per-message sections. Above this the rollup
    /// catches up and a "... N more" line tells the reader the
    /// report has been short-circuited.</summary>
    public const int MaxPerMessageSections = 25;

    /// <summary>Standard column width for the per-message field
    /// rows. Fixed at 21 characters so the value column lines up
    /// across every section without an enormous left-edge pad.</summary>
    public const int LabelColumnWidth = 21;

    /// <summary>
    /// Twenty-one spaces, matching the padded label width, so continuation lines of a multiline
    /// field start under the value column.
    /// </summary>
    private static readonly string ContinuationIndent = new string(' ', LabelColumnWidth);

    public string FormatReport(RenderFailureReportInput input)
    {
        // Only the input itself is checked here; a null Failures list or null string fields would
        // fail later, inside the helpers.
        ArgumentNullException.ThrowIfNull(input);

        var sb = new StringBuilder();
        AppendAggregateHeader(sb, input);

        // With no failures, neither the distribution block nor any message section is written, so
        // the header is followed directly by the footer.
        if (input.Failures.Count > 0)
        {
            AppendFailureDistribution(sb, input.Failures);

            // Sections follow the caller's list order, not the rollup order. With 40 failures, 25
            // sections are written and the trailer reports 15 more.
            var sectionLimit = System.Math.Min(input.Failures.Count, MaxPerMessageSections);
            for (var i = 0; i < sectionLimit; i++)
            {
                sb.AppendLine();
                AppendMessageSection(sb, input.Failures[i], messageNumber: i + 1);
            }

            if (input.Failures.Count > sectionLimit)
            {
                sb.AppendLine();
                // The suppressed count is exact because the distribution above was built from
                // every failure, not only the ones given a section.
                sb.Append("... ").Append((input.Failures.Count - sectionLimit).ToString(CultureInfo.InvariantCulture)).AppendLine(" more failure(s) suppressed.");
                sb.AppendLine("(See the \"Failure distribution\" section above for the full breakdown by exception type.)");
            }
        }

        sb.AppendLine();
        sb.AppendLine(PrivacyFooter);
        return sb.ToString();
    }

    public const string PrivacyFooter =
        "This report contains no message text, sender names, contact information, or file paths. Only structural identifiers and engine-internal diagnostics.";

    private static void AppendAggregateHeader(StringBuilder sb, RenderFailureReportInput input)
    {
        // Hashed with the same helper as the forensic report so one device shows the same short
        // fingerprint in both reports.
        var deviceHash = ForensicReportFormatter.HashShort(input.DeviceUdid);
        // A null ChatId means the export covered every chat. A single chat appears only as a hash,
        // never as its raw identifier.
        var chatLabel = input.ChatId == null
            ? "all chats"
            : "single chat sha256:" + ForensicReportFormatter.HashShort(input.ChatId);

        sb.AppendLine("WeltaVio Render Failure Report");
        sb.Append("Generated: ").AppendLine(
            input.GeneratedAt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        sb.Append("App version: ").AppendLine(input.AppVersion);
        sb.Append("Database fingerprint: sha256:").AppendLine(deviceHash);
        sb.Append("Scope: ").AppendLine(chatLabel);
        sb.Append("Template: ").AppendLine(input.TemplateName);
        sb.Append("Page setup: ").AppendLine(FormatPageSetup(input.PageSetup));
        sb.Append("Total failures: ")
            .Append(input.Failures.Count.ToString(CultureInfo.InvariantCulture))
            .Append(" of ")
            .Append(input.TotalMessageCount.ToString(CultureInfo.InvariantCulture))
            .AppendLine(" messages");
    }

    private static string FormatPageSetup(PageSetupSummary page)
    {
        // "0.##" drops trailing zeros, so 0.5 renders as 0.5" and 1.0 as 1".
        var margin = page.MarginInches.ToString("0.##", CultureInfo.InvariantCulture) + "\"";
        return $"{page.PageSize} {page.Orientation}, {page.ColumnLayout}, margins {margin}";
    }

    private static void AppendFailureDistribution(StringBuilder sb, IReadOnlyList<RenderFailure> failures)
    {
        var rollup = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var failure in failures)
        {
            // Counts are keyed by the short type name, so two exceptions with the same name in
            // different namespaces merge into one row.
            var rollupKey = ShortExceptionTypeName(failure.ExceptionType);
            // TryGetValue leaves current at 0 for a new key, so the first occurrence stores 1.
            rollup.TryGetValue(rollupKey, out var current);
            rollup[rollupKey] = current + 1;
        }

        // Highest count first; ties broken alphabetically so the
        // rendered report is byte-stable across runs.
        var ordered = rollup
            .OrderByDescending(kv => kv.Value)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .ToList();

        sb.AppendLine();
        sb.AppendLine("Failure distribution:");

        var rowsEmitted = 0;
        var overflowTotal = 0;
        foreach (var kv in ordered)
        {
            // Past the row cap, the remaining types are only added up. With 13 types, the ten
            // highest get rows and the last three share one "(other)" row.
            if (rowsEmitted >= FailureRollupMaxRows)
            {
                overflowTotal += kv.Value;
                continue;
            }
            sb.Append("  ")
              .Append(kv.Key.PadRight(40))
              .Append(" → ")
              .AppendLine(kv.Value.ToString(CultureInfo.InvariantCulture));
            rowsEmitted += 1;
        }

        // "(other)" appears only when more than ten distinct types exist. A real type named
        // "(other)" would look the same.
        if (overflowTotal > 0)
        {
            sb.Append("  ")
              .Append("(other)".PadRight(40))
              .Append(" → ")
              .AppendLine(overflowTotal.ToString(CultureInfo.InvariantCulture));
        }
    }

    private static void AppendMessageSection(StringBuilder sb, RenderFailure failure, int messageNumber)
    {
        sb.Append("Message ").AppendLine(messageNumber.ToString(CultureInfo.InvariantCulture));
        sb.AppendLine("─────────────────────────────────────────────────────────────");

        AppendField(sb, "MessageId", failure.MessageId);
        AppendField(sb, "Date (UTC)", failure.MessageDateUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        AppendField(sb, "Direction", failure.IsSent ? "Sent" : "Received");
        AppendField(sb, "Exception type", ShortExceptionTypeName(failure.ExceptionType));
        // Exception text is the only field here that can span lines, so it alone goes through the
        // multiline writer.
        AppendMultilineField(sb, "Exception message", failure.ExceptionMessage);
        AppendField(sb, "AttributedBody size", failure.AttributedBodyLength.ToString(CultureInfo.InvariantCulture));
        AppendField(sb, "PayloadData size", failure.PayloadDataLength.ToString(CultureInfo.InvariantCulture));
        AppendField(sb, "BalloonBundle", failure.BalloonBundleId ?? "(none)");
        // The raw bundle id and its readable label are both shown. An unmapped or null id prints
        // "(none)" for the label.
        AppendField(
            sb,
            "Bundle label",
            BalloonBundleLabelMap.GetLabel(failure.BalloonBundleId) ?? "(none)");
        AppendField(sb, "MessageType", FormatNullableInt(failure.MessageType));
        AppendField(sb, "AssocMessageType", FormatNullableInt(failure.AssociatedMessageType));
        AppendField(sb, "AttachmentCount", failure.AttachmentCount.ToString(CultureInfo.InvariantCulture));
        AppendField(sb, "AttachmentMimeTypes", FormatMimeTypes(failure.AttachmentMimeTypes));
        AppendField(sb, "HasReplyTo", failure.HasReplyTo ? "yes" : "no");
        AppendField(sb, "HasThreadOriginator", failure.HasThreadOriginator ? "yes" : "no");
        AppendField(sb, "ContentLength", failure.ContentLength.ToString(CultureInfo.InvariantCulture));
    }

    private static void AppendField(StringBuilder sb, string label, string value)
    {
        // PadRight does not truncate, so a label longer than 21 characters pushes its value out of
        // the column. The current longest label is 19.
        sb.Append(label.PadRight(LabelColumnWidth));
        sb.AppendLine(value);
    }

    private static void AppendMultilineField(StringBuilder sb, string label, string value)
    {
        // Long error messages (e.g. NRE with stack summary) span
        // multiple lines; we keep the first line on the labelled
        // row and indent continuation lines so the column edge stays
        // aligned visually. Operators reading the report in a
        // monospace viewer can still scan horizontally.
        var lines = value.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
        sb.Append(label.PadRight(LabelColumnWidth));
        // Split always returns at least one element, so the empty-string branch never runs. A null
        // message throws on the Split above.
        sb.AppendLine(lines.Length > 0 ? lines[0] : string.Empty);
        for (var i = 1; i < lines.Length; i++)
        {
            sb.Append(ContinuationIndent).AppendLine(lines[i]);
        }
    }

    /// <summary>
    /// Strips the namespace prefix from a fully-qualified type name
    /// (<c>System.NullReferenceException</c> → <c>NullReferenceException</c>).
    /// The rendered report is a colleague-to-colleague triage handoff
    /// and the namespace is noise; we keep the full name in
    /// <see cref="RenderFailure.ExceptionType"/> for structured
    /// consumers.
    /// </summary>
    private static string ShortExceptionTypeName(string exceptionType)
    {
        if (string.IsNullOrEmpty(exceptionType))
        {
            return string.Empty;
        }
        var lastDot = exceptionType.LastIndexOf('.');
        // A trailing dot, as in "Foo.", keeps the whole name instead of producing an empty string.
        // A name with no dot is returned unchanged.
        return lastDot >= 0 && lastDot < exceptionType.Length - 1
            ? exceptionType[(lastDot + 1)..]
            : exceptionType;
    }

    private static string FormatNullableInt(int? value)
        => value == null ? "(none)" : value.Value.ToString(CultureInfo.InvariantCulture);

    private static string FormatMimeTypes(IReadOnlyList<string> mimeTypes)
    {
        // A null list and an empty list both print "(none)", so the two cannot be told apart in
        // the report.
        if (mimeTypes == null || mimeTypes.Count == 0)
        {
            return "(none)";
        }
        return string.Join(", ", mimeTypes);
    }
}
