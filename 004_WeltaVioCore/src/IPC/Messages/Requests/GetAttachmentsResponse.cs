/*
 * Carries one message's attachment metadata for GetAttachmentsRequest; the list defaults empty,
 * not null.
 */
using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Get Attachments response.
/// </summary>
[MessageContract]
public class GetAttachmentsResponse : ResponseBase
{
    public List<AttachmentInfo> Attachments { get; set; } = new();
}
