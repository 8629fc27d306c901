/*
 * Request taking a view id and answered with redaction rules as RedactionRuleDto items.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

[MessageContract(ResponseType = typeof(ListRulesResponse))]
public class ListRulesRequest : RequestBase
{
    public string ViewId { get; set; } = string.Empty;
}

[MessageContract]
public class ListRulesResponse : ResponseBase
{
    /// <summary>
    /// Initialized empty, not null.
    /// </summary>
    public List<RedactionRuleDto> Rules { get; set; } = new();
}
