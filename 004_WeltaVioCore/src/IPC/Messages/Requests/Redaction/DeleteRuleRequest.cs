/*
 * Request to delete a redaction rule by id, answered with an EmptyRedactionResponse.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;


[MessageContract(ResponseType = typeof(EmptyRedactionResponse))]
public class DeleteRuleRequest : RequestBase
{
    public string RuleId { get; set; } = string.Empty;
}
