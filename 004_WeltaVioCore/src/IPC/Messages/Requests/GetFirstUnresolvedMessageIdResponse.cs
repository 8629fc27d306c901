using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Response carrying the first unresolved MessageId of the requested chat.
/// </summary>
[MessageContract]
public class GetFirstUnresolvedMessageIdResponse : ResponseBase
{
    /// <summary>
    /// Identifier of the first unresolved message, or null when no unresolved messages exist
    /// for the chat.
    /// </summary>
    public string? MessageId { get; set; }
}
