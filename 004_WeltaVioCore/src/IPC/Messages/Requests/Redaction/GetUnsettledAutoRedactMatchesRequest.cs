/*
 * Request passing a chat id and messages to check, answered with a list of unsettled auto-redact
 * match DTOs.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

[MessageContract(ResponseType = typeof(UnsettledAutoRedactMatchesResponse))]
public class GetUnsettledAutoRedactMatchesRequest : RequestBase
{
    public string ChatId { get; set; } = string.Empty;
    public List<AutoRedactScannableMessageDto> Messages { get; set; } = new();
    /// <summary>
    /// Defaults to false when the sender omits it.
    /// </summary>
    public bool ScanWholeConversation { get; set; }
}

[MessageContract]
public class UnsettledAutoRedactMatchesResponse : ResponseBase
{
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<UnsettledAutoRedactMatchDto> Unsettled { get; set; } = new();
}
