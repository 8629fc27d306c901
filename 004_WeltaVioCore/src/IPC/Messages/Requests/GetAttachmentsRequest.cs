using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Returns attachments for a given message ID.
/// </summary>
[MessageContract(ResponseType = typeof(GetAttachmentsResponse))]
public class GetAttachmentsRequest : DeviceQueryRequest
{
    /// <summary>Hard cap on attachments returned per message, so a single message's attachment
    /// response stays bounded.</summary>
    public const int MaxAttachmentCount = 100;

    /// <summary>
    /// Required at construction. At most MaxAttachmentCount (100) attachments come back for this
    /// message.
    /// </summary>
    public required string MessageId { get; init; }

    /// <summary>
    /// Optional live-window floor: attachments on a message dated before this UTC instant are
    /// withheld.
    /// </summary>
    public DateTime? WindowStart { get; set; }
}
