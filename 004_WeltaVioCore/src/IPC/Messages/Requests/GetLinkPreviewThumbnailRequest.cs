using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Returns a resized, cached thumbnail for one link preview's embedded image. The supervisor resizes
/// each preview's image once and persists the result under the device's cache; like every query
/// message the <c>DeviceUdid</c> scopes that cache.
/// </summary>
[MessageContract(ResponseType = typeof(GetLinkPreviewThumbnailResponse))]
public class GetLinkPreviewThumbnailRequest : DeviceQueryRequest
{
    /// <summary>The message id whose link preview image is wanted.</summary>
    public required string MessageId { get; init; }

    /// <summary>Thumbnail image format the consumer requested. Defaults to Jpeg.</summary>
    public string Format { get; init; } = "Jpeg";

    /// <summary>Bounding-box width the resize targets.</summary>
    public int MaxWidth { get; init; } = 400;

    /// <summary>Bounding-box height the resize targets.</summary>
    public int MaxHeight { get; init; } = 400;
}
