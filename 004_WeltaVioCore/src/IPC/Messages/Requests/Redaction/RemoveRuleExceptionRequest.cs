/*
 * Request removing one redaction rule exception by id, answered with an EmptyRedactionResponse.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;


[MessageContract(ResponseType = typeof(EmptyRedactionResponse))]
public class RemoveRuleExceptionRequest : RequestBase
{
    public string ExceptionId { get; set; } = string.Empty;
}
