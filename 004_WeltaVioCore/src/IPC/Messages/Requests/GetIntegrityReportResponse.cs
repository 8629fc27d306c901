using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// The integrity scan report.
/// </summary>
[MessageContract]
public class GetIntegrityReportResponse : ResponseBase
{
    /// <summary>
    /// May be null, so callers must check it before reading.
    /// </summary>
    public IntegrityReport? Report { get; set; }
}
