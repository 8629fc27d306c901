/*
 * Reply to CountRuleHitsRequest; HitsByRuleId defaults to an empty map, not null.
 */
using System.Collections.Generic;
using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

[MessageContract]
public class CountRuleHitsResponse : ResponseBase
{
    public Dictionary<string, int> HitsByRuleId { get; set; } = new();
}
