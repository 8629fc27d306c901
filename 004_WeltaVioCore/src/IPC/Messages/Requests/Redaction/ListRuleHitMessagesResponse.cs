/*
 * Reply to ListRuleHitMessagesRequest; MessageIds is initialised to an empty list.
 */
using System.Collections.Generic;
using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

[MessageContract]
public class ListRuleHitMessagesResponse : ResponseBase
{
    public List<string> MessageIds { get; set; } = new();
}
