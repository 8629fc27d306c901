using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Thumbnails.Decoders
{
    /// <summary>
    /// Generic attachment decoder. Originally HEIC-only (hence the name); now
    /// handles any <see cref="ThumbnailKey.Attachment"/> that does not match
    /// the emoji sticker/genmoji shapes claimed by higher-priority decoders.
    /// </summary>
    /// <remarks>
    /// Routes the source file through <see cref="WicImageRasterizer"/> with
    /// WIC's built-in HEIC codec. PNG attachments are also covered — WIC
    /// decodes any of the formats it has a codec for — so PNG-with-alpha
    /// attachments need no decoder of their own.
    /// </remarks>
    internal sealed class HeicDecoder : IThumbnailDecoder
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<HeicDecoder> _logger;

        public HeicDecoder(IServiceScopeFactory scopeFactory, ILogger<HeicDecoder> logger)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        /// <summary>
        /// This matches every Attachment key, so the more specific key types are handled by their
        /// own decoders.
        /// </summary>
        public bool CanHandle(ThumbnailKey key) => key is ThumbnailKey.Attachment;

        public async Task<byte[]?> DecodeAsync(ThumbnailRequest request, CancellationToken cancellationToken)
        {
            if (request.Key is not ThumbnailKey.Attachment attachmentKey)
            {
                return null;
            }

            string? filePath;
            // Only the file path leaves the scope; the file read and the WIC work run after the
            // scope is disposed.
            await using (AsyncServiceScope scope = _scopeFactory.CreateAsyncScope())
            {
                DecoderScopeContext.Seed(scope, request.Udid);

                IAttachmentRepository repo = scope.ServiceProvider.GetRequiredService<IAttachmentRepository>();
                var attachment = await repo.GetByAttachmentIdAsync(request.Udid, attachmentKey.AttachmentId, cancellationToken)
                    .ConfigureAwait(false);
                if (attachment is null)
                {
                    _logger.LogDebug(
                        "HeicDecoder: attachment {AttachmentId} not found for device {Udid}",
                        attachmentKey.AttachmentId, request.Udid);
                    return null;
                }
                filePath = attachment.FilePath;
            }

            // The file is checked right before reading, but it can still vanish in between, and
            // that read failure is caught below as a warning.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                _logger.LogDebug(
                    "HeicDecoder: source file not found at {FilePath} for attachment {AttachmentId}",
                    filePath, attachmentKey.AttachmentId);
                return null;
            }

            try
            {
                byte[] sourceBytes = await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);
                // The 400 px default mirrors GenmojiDecoder; changing one without the other gives
                // attachment previews of different sizes.
                int height = request.Size.MaxHeight ?? 400;
                // JPEG at quality 85 drops alpha, so PNG-with-alpha attachments keep transparency
                // only when a non-Jpeg format is requested.
                return request.Format == ThumbnailFormat.Jpeg
                    ? WicImageRasterizer.RasterizeToJpeg(sourceBytes, height, quality: 85)
                    : WicImageRasterizer.RasterizeToPng(sourceBytes, height);
            }
            catch (OperationCanceledException)
            {
                // OperationCanceledException, which also covers TaskCanceledException from the
                // file read, is rethrown; everything else ends as a logged null.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "HeicDecoder: decode failed for attachment {AttachmentId} at {FilePath}",
                    attachmentKey.AttachmentId, filePath);
                return null;
            }
        }
    }
}
