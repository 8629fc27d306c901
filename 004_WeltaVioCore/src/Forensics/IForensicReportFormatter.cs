using WeltaVio.Core.Models;

namespace WeltaVio.Core.Forensics;

/// <summary>
/// Serializes a <see cref="ForensicReportInput"/> into the canonical export form.
/// </summary>
public interface IForensicReportFormatter
{
    /// <summary>Produce the export body text for the requested output format.</summary>
    string FormatReport(ForensicReportInput input);

    /// <summary>
    /// Produce the exact per-message output body. Every surface that shows a message to the
    /// examiner renders through this so they cannot drift.
    /// </summary>
    string FormatMessageSection(MessageIntegrityWithBody row, int messageNumber);
}
