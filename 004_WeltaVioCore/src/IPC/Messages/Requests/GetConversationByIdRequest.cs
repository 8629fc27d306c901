using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Retrieves a conversation by ID from the host's facts.db.
/// </summary>
[MessageContract(ResponseType = typeof(GetConversationByIdResponse))]
public class GetConversationByIdRequest : DeviceQueryRequest
{
    /// <summary>
    /// Defaults to empty, so an unset id matches no conversation.
    /// </summary>
    public string ChatId { get; set; } = string.Empty;
}
