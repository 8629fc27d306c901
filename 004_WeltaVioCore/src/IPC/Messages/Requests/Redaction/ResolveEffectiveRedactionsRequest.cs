/*
 * Request sending a view id and message ids; the response maps message ids to their effective
 * redaction sets.
 */
using System.Collections.Generic;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

[MessageContract(ResponseType = typeof(EffectiveRedactionsResponse))]
public class ResolveEffectiveRedactionsRequest : RequestBase
{
    public string ViewId { get; set; } = string.Empty;
    public List<string> MessageIds { get; set; } = new();
}

[MessageContract]
public class EffectiveRedactionsResponse : ResponseBase
{
    /// <summary>
    /// Keyed by message id string; initialized empty, not null.
    /// </summary>
    public Dictionary<string, EffectiveRedactionSetDto> RedactionsByMessageId { get; set; } = new();
}
