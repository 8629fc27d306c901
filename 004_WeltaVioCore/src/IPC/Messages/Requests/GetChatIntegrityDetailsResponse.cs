using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// An empty list is ambiguous: either every message passed or the chat was not found.
/// </summary>
[MessageContract]
public class GetChatIntegrityDetailsResponse : ResponseBase
{
    /// <summary>
    /// Annotated messages. Empty when every message passes or the chat was not found.
    /// </summary>
    public IReadOnlyList<MessageIntegrity> Messages { get; set; } = Array.Empty<MessageIntegrity>();
}
