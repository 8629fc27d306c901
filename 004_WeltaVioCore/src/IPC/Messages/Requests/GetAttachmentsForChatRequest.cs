using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Returns attachments for a chat — the per-chat analogue of <see cref="GetAttachmentsRequest"/>.
/// </summary>
/// <remarks>
/// The chat view reads every attachment in the chat here, instead of issuing one
/// <see cref="GetAttachmentsRequest"/> per visible message.
/// </remarks>
[MessageContract(ResponseType = typeof(GetAttachmentsForChatResponse))]
public class GetAttachmentsForChatRequest : DeviceQueryRequest
{
    /// <summary>
    /// Required. A null WindowStart leaves the chat's attachments unfloored by date.
    /// </summary>
    public required string ChatId { get; init; }

    /// <summary>Live-window floor (see <see cref="GetAttachmentsRequest.WindowStart"/>).</summary>
    public DateTime? WindowStart { get; set; }
}
