using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Resolves the ChatId for a given message id — used by deep-link transitions into Analyse.
/// </summary>
[MessageContract(ResponseType = typeof(GetChatIdForMessageResponse))]
public class GetChatIdForMessageRequest : DeviceQueryRequest
{
    /// <summary>Message Id whose owning ChatId should be resolved.</summary>
    public string MessageId { get; set; } = string.Empty;
}
