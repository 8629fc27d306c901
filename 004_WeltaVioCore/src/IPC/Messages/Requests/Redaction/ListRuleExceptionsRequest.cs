/*
 * Request taking a rule id and answered with that rule's exceptions as RedactionRuleExceptionDto
 * items.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

[MessageContract(ResponseType = typeof(ListRuleExceptionsResponse))]
public class ListRuleExceptionsRequest : RequestBase
{
    public string RuleId { get; set; } = string.Empty;
}

[MessageContract]
public class ListRuleExceptionsResponse : ResponseBase
{
    /// <summary>
    /// Initialized to an empty list, not null.
    /// </summary>
    public List<RedactionRuleExceptionDto> Exceptions { get; set; } = new();
}
