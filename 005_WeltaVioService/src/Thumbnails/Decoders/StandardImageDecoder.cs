namespace WeltaVio.Service.Thumbnails.Decoders;

/// <summary>
/// Decoder for standard images that handles no key; it always declines and returns null.
/// </summary>
internal sealed class StandardImageDecoder : IThumbnailDecoder
{
    /// <summary>
    /// Declining every key means callers never pick this decoder.
    /// </summary>
    public bool CanHandle(ThumbnailKey key) => false;

    public Task<byte[]?> DecodeAsync(ThumbnailRequest request, CancellationToken cancellationToken) =>
        Task.FromResult<byte[]?>(null);
}
