/*
 * Request removing one auto-redact string by its id, answered with EmptyRedactionResponse.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;


[MessageContract(ResponseType = typeof(EmptyRedactionResponse))]
public class RemoveAutoRedactRequest : RequestBase
{
    public string StringId { get; set; } = string.Empty;
}
