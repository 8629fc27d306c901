/*
 * Request carrying a view id, an export id and a Bates range string, answered with
 * EmptyRedactionResponse.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;


[MessageContract(ResponseType = typeof(EmptyRedactionResponse))]
public class SnapshotAtExportRequest : RequestBase
{
    public string ViewId { get; set; } = string.Empty;
    public string ExportId { get; set; } = string.Empty;
    public string BatesRange { get; set; } = string.Empty;
}
