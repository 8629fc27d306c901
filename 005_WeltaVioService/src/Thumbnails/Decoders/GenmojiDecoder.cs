/*
 * Turns a Genmoji attachment key into image bytes. A short-lived DI scope, seeded with the
 * request's device, resolves the attachment repository to find the file path. The scope is
 * disposed before any file I/O, and the file's bytes are then rasterized to JPEG or PNG. Every
 * miss returns null so the caller can treat it as "no image": a wrong key, an unknown attachment,
 * a blank or missing path, or a failed decode. Only cancellation propagates as an exception.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Thumbnails.Decoders
{
    /// <summary>
    /// Resolves Genmoji attachments by loading the source image from disk and
    /// passing it through <see cref="WicImageRasterizer"/>. The decode is just
    /// an I/O read + WIC resize.
    /// </summary>
    internal sealed class GenmojiDecoder : IThumbnailDecoder
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<GenmojiDecoder> _logger;

        public GenmojiDecoder(IServiceScopeFactory scopeFactory, ILogger<GenmojiDecoder> logger)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        public bool CanHandle(ThumbnailKey key) => key is ThumbnailKey.GenmojiAttachment;

        public async Task<byte[]?> DecodeAsync(ThumbnailRequest request, CancellationToken cancellationToken)
        {
            // Mirrors CanHandle, so a key of another kind yields null rather than an exception.
            if (request.Key is not ThumbnailKey.GenmojiAttachment genmojiKey)
            {
                return null;
            }

            string? filePath;
            await using (AsyncServiceScope scope = _scopeFactory.CreateAsyncScope())
            {
                // Seeding must come before the repository is resolved, because repositories read
                // the device context from this scope's accessor.
                DecoderScopeContext.Seed(scope, request.Udid);

                IAttachmentRepository repo = scope.ServiceProvider.GetRequiredService<IAttachmentRepository>();
                var attachment = await repo.GetByAttachmentIdAsync(request.Udid, genmojiKey.AttachmentId, cancellationToken)
                    .ConfigureAwait(false);
                if (attachment is null)
                {
                    _logger.LogDebug(
                        "GenmojiDecoder: attachment {AttachmentId} not found for device {Udid}",
                        genmojiKey.AttachmentId, request.Udid);
                    return null;
                }
                // Only the path leaves the scope; the repository and its scoped dependencies are
                // disposed before the file is read.
                filePath = attachment.FilePath;
            }

            // A path recorded in the database may name a file that no longer exists on disk; both
            // that and a blank path return null before any read.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                _logger.LogDebug(
                    "GenmojiDecoder: source file not found at {FilePath} for attachment {AttachmentId}",
                    filePath, genmojiKey.AttachmentId);
                return null;
            }

            try
            {
                byte[] sourceBytes = await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);
                // Without a requested height, output is capped at 400 px tall; the rasterizer
                // never upsamples, so a 300 px source stays 300 px.
                int height = request.Size.MaxHeight ?? 400;
                // Any format other than Jpeg gets PNG, which keeps alpha; 85 passes the
                // rasterizer's 1–100 quality check.
                return request.Format == ThumbnailFormat.Jpeg
                    ? WicImageRasterizer.RasterizeToJpeg(sourceBytes, height, quality: 85)
                    : WicImageRasterizer.RasterizeToPng(sourceBytes, height);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation reaches the caller instead of being reported as a
                // missing image.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "GenmojiDecoder: decode failed for attachment {AttachmentId} at {FilePath}",
                    genmojiKey.AttachmentId, filePath);
                return null;
            }
        }
    }
}
