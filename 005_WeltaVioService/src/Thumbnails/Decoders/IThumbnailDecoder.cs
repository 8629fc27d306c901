namespace WeltaVio.Service.Thumbnails.Decoders;

/// <summary>
/// Renders a thumbnail for a single attachment kind.
/// </summary>
public interface IThumbnailDecoder
{
    /// <summary>
    /// Lets the service pick the decoder that handles this attachment kind.
    /// </summary>
    bool CanHandle(ThumbnailKey key);

    /// <summary>
    /// Produce a thumbnail for the request as encoded bytes.
    /// </summary>
    Task<byte[]> DecodeAsync(ThumbnailRequest request, CancellationToken cancellationToken);
}
