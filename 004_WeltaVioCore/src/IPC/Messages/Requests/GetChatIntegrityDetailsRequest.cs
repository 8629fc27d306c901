using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Requests the messages of one chat annotated with their failed integrity test case names.
/// </summary>
[MessageContract(ResponseType = typeof(GetChatIntegrityDetailsResponse))]
public class GetChatIntegrityDetailsRequest : DeviceQueryRequest
{
    /// <summary>
    /// An empty default id finds no chat, and the response's Messages is empty.
    /// </summary>
    public string ChatId { get; set; } = string.Empty;
}
