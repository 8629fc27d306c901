using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Requests the whole-database forensic integrity report. Optional <see cref="ChatId"/> /
/// <see cref="MessageId"/> narrow it.
/// </summary>
[MessageContract(ResponseType = typeof(GetForensicIntegrityReportResponse))]
public class GetForensicIntegrityReportRequest : DeviceQueryRequest
{
    /// <summary>
    /// Both null gives the whole-database report. Either one narrows it.
    /// </summary>
    public string? ChatId { get; set; }
    public string? MessageId { get; set; }
}
