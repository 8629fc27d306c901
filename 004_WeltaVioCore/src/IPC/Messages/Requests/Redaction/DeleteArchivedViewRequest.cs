using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// Permanently delete an archived redaction view and its mark sidecar. Sources untouched.
/// </summary>
[MessageContract(ResponseType = typeof(EmptyRedactionResponse))]
public class DeleteArchivedViewRequest : RequestBase
{
    /// <summary>
    /// The view must already be archived; its mark sidecar is deleted with it, while the source
    /// chats are left untouched.
    /// </summary>
    public string ViewId { get; set; } = string.Empty;
}
