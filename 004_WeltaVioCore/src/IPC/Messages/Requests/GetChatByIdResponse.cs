using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// A null Chat means no conversation matches; it is not a failure.
/// </summary>
[MessageContract]
public class GetChatByIdResponse : ResponseBase
{
    /// <summary>Conversation DTO, or <c>null</c> if no conversation matches the requested ChatId.</summary>
    public ChatDto? Chat { get; set; }
}
