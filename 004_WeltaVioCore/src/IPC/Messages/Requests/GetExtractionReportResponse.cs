using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Response carrying the full extraction report, or null if no extraction has
/// completed yet on this WeltaVio supervisor.
/// </summary>
[MessageContract]
public class GetExtractionReportResponse : ResponseBase
{
    /// <summary>
    /// Null until an extraction has completed on this supervisor.
    /// </summary>
    public MessageExtractionReport? Report { get; set; }
}
