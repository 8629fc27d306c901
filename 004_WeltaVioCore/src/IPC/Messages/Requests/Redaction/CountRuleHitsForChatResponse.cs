/*
 * Reply to CountRuleHitsForChatRequest, mapping each rule id to its hit count.
 */
using System.Collections.Generic;
using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

[MessageContract]
public class CountRuleHitsForChatResponse : ResponseBase
{
    public Dictionary<string, int> HitsByRuleId { get; set; } = new();
}
