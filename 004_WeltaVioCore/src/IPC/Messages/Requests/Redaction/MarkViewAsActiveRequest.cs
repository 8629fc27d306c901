/*
 * Request marking one redaction view, given by id, as active; answered with
 * EmptyRedactionResponse.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

[MessageContract(ResponseType = typeof(EmptyRedactionResponse))]
public class MarkViewAsActiveRequest : RequestBase
{
    public string ViewId { get; set; } = string.Empty;
}
