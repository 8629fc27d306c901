using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Get Attachments for Chat response — every attachment belonging to the chat's (visible)
/// messages.
/// </summary>
[MessageContract]
public class GetAttachmentsForChatResponse : ResponseBase
{
    /// <summary>
    /// Starts empty rather than null, so a chat without attachments yields an empty list.
    /// </summary>
    public List<AttachmentInfo> Attachments { get; set; } = new();
}
