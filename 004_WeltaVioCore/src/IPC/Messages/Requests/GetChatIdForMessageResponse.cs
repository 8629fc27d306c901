using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// A null ChatId means the message id matched nothing.
/// </summary>
[MessageContract]
public class GetChatIdForMessageResponse : ResponseBase
{
    /// <summary>ChatId of the conversation containing the message, or <c>null</c> if no message matches.</summary>
    public string? ChatId { get; set; }
}
