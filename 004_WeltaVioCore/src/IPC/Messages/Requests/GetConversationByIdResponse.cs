using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Get Conversation By Id response.
/// </summary>
[MessageContract]
public class GetConversationByIdResponse : ResponseBase
{
    /// <summary>
    /// Null when no conversation has the requested ChatId.
    /// </summary>
    public ChatDto? Conversation { get; set; }
}
