using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// Create a rule from raw pattern + options, validate it via Core, persist, return the rule with
/// its server-assigned id (client-supplied ids are ignored — the client can optimistically show a
/// draft, but the id observed in the snapshot is the stable one). The service re-drives the
/// view's enforcement after persisting; the same redrive applies on persist-only Edit/Delete.
/// </summary>
[MessageContract(ResponseType = typeof(RedactionRuleResponse))]
public class AddRuleRequest : RequestBase
{
    public string ViewId { get; set; } = string.Empty;
    /// <summary>
    /// Any id the client supplies is ignored; only the id in the response's Rule is stable.
    /// </summary>
    public string Pattern { get; set; } = string.Empty;
    public bool WholeWord { get; set; }
    public bool CaseInsensitive { get; set; }
}
