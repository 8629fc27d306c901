/*
 * Request sending a chat id and the messages to scan; the response returns the auto-redact matches
 * found in them.
 */
using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

[MessageContract(ResponseType = typeof(AutoRedactMatchesResponse))]
public class FindAutoRedactMatchesInChatRequest : RequestBase
{
    public string ChatId { get; set; } = string.Empty;
    public List<AutoRedactScannableMessageDto> Messages { get; set; } = new();
}

[MessageContract]
public class AutoRedactMatchesResponse : ResponseBase
{
    /// <summary>
    /// Initialized to an empty list rather than null.
    /// </summary>
    public List<AutoRedactMatchDto> Matches { get; set; } = new();
}
