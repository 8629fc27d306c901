/*
 * Returns the forensic integrity report as one text payload, empty by default, plus a row count.
 */
using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

[MessageContract]
public class GetForensicIntegrityReportResponse : ResponseBase
{
    /// <summary>Line-oriented <c>table.column=ROWID,ROWID,...</c> report (unsigned).</summary>
    public string Payload { get; set; } = string.Empty;
    public int RowCount { get; set; }
}
