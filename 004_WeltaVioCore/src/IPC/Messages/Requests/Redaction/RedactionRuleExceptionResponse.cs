/*
 * Reply to AddRuleExceptionRequest, carrying the stored carve exception, which may be null.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

[MessageContract]
public class RedactionRuleExceptionResponse : ResponseBase
{
    public RedactionRuleExceptionDto? Exception { get; set; }
}
