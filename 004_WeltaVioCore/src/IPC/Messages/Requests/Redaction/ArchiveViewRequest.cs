using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests.Redaction;

/// <summary>
/// Archive (soft-delete) a single redaction view.
/// </summary>
[MessageContract(ResponseType = typeof(EmptyRedactionResponse))]
public class ArchiveViewRequest : RequestBase
{
    /// <summary>
    /// Soft delete; only an archived view can be removed for good, through
    /// DeleteArchivedViewRequest.
    /// </summary>
    public string ViewId { get; set; } = string.Empty;
}
