using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Requests a conversation by its ChatId (Guid string).
/// </summary>
[MessageContract(ResponseType = typeof(GetChatByIdResponse))]
public class GetChatByIdRequest : QueryByIdRequest
{
    /// <param name="chatId">The ChatId (Guid string) of the conversation to fetch.</param>
    public GetChatByIdRequest(string chatId) : base("ChatId", chatId) { }

    /// <summary>The ChatId of the conversation to fetch.</summary>
    public string ChatId => Id;
}
