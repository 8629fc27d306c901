using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Returns the cached thumbnail path for one chat's resolved contact photo, generating it on demand
/// if none was produced yet (mirrors <see cref="GetAttachmentThumbnailRequest"/>). <c>DeviceUdid</c>
/// scopes the per-device thumbnail cache.
/// </summary>
[MessageContract(ResponseType = typeof(GetContactPhotoThumbnailResponse))]
public class GetContactPhotoThumbnailRequest : DeviceQueryRequest
{
    /// <summary>
    /// Required. The photo is resolved per chat, and the cache is per device.
    /// </summary>
    public required string ChatId { get; init; }
}
