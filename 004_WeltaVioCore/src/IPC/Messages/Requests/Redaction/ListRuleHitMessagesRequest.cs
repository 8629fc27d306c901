using System.Collections.Generic;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// The hits panel's per-rule expansion: the messages that would receive redactions for ONE
/// rule, as client ids in chat order, so the page can anchor-scroll to a selection and chain
/// hits. Always reports WholeMessage marks (entity labels are not rule hits); absent under a
/// per-part recipe — the page suppresses hit counts and per-rule detail in that mode. Same
/// <see cref="Messages"/> seed semantics as the count request.
/// </summary>
[MessageContract(ResponseType = typeof(ListRuleHitMessagesResponse))]
public class ListRuleHitMessagesRequest : RequestBase
{
    public string ViewId { get; set; } = string.Empty;
    public string RuleId { get; set; } = string.Empty;

    /// <summary>Default empty = match against the view's prepared chat messages.</summary>
    public List<AutoRedactScannableMessageDto> Messages { get; set; } = new();
}
