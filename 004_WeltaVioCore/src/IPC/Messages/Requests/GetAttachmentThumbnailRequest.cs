using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Returns the cached thumbnail for one attachment, generating it on demand if none was produced
/// yet. Like every query message, the <c>DeviceUdid</c> scopes the per-device thumbnail cache.
/// </summary>
[MessageContract(ResponseType = typeof(GetAttachmentThumbnailResponse))]
public class GetAttachmentThumbnailRequest : DeviceQueryRequest
{
    /// <summary>
    /// Required. The cache it hits is per-device, keyed through DeviceUdid.
    /// </summary>
    public required string AttachmentId { get; init; }
}
