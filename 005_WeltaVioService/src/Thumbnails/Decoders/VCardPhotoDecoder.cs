/*
 * Turns the photo embedded in a contact card attachment into a square 200-pixel JPEG. DecodeAsync
 * looks up the attachment's file path in a short-lived scope, ExtractPhotoFromVCardAsync pulls and
 * base64-decodes the PHOTO value, and ImageSharp center-crops and resizes the result. Caller
 * cancellation is rethrown; other decode failures are logged and give null.
 */
using Microsoft.Extensions.DependencyInjection;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

namespace WeltaVio.Service.Thumbnails.Decoders;

/// <summary>
/// Decodes a <see cref="ThumbnailKey.VCardPhoto"/> thumbnail by extracting the base64 PHOTO
/// field from the stored .vcf file and encoding it as a 200 px JPEG.
/// Returns null when the attachment is missing or contains no PHOTO field.
/// </summary>
internal sealed class VCardPhotoDecoder : IThumbnailDecoder
{
    private const int TargetSize = 200;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<VCardPhotoDecoder> _logger;

    public VCardPhotoDecoder(
        IServiceScopeFactory scopeFactory,
        Microsoft.Extensions.Logging.ILogger<VCardPhotoDecoder> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public bool CanHandle(ThumbnailKey key) => key is ThumbnailKey.VCardPhoto;

    public async Task<byte[]?> DecodeAsync(ThumbnailRequest request, CancellationToken cancellationToken)
    {
        if (request.Key is not ThumbnailKey.VCardPhoto vcKey)
            return null;

        string? vcfPath;
        // The scope is disposed right after the lookup, before the file is read.
        await using (var scope = _scopeFactory.CreateAsyncScope())
        {
            DecoderScopeContext.Seed(scope, request.Udid);
            var attachRepo = scope.ServiceProvider.GetRequiredService<IAttachmentRepository>();
            var attachment = await attachRepo.GetByAttachmentIdAsync(request.Udid, vcKey.AttachmentId, cancellationToken)
                .ConfigureAwait(false);
            vcfPath = attachment?.FilePath;
        }

        if (string.IsNullOrWhiteSpace(vcfPath) || !File.Exists(vcfPath))
            return null;

        try
        {
            var photoData = await ExtractPhotoFromVCardAsync(vcfPath, cancellationToken).ConfigureAwait(false);
            if (photoData is null)
                return null;

            // Cropping to the shorter side before resizing keeps the aspect: a 300x200 photo gives
            // size 200, a crop at x=50, y=0, then a 200x200 resize.
            using var image = Image.Load(photoData);
            var size = Math.Min(image.Width, image.Height);
            image.Mutate(ctx => ctx
                .Crop(new Rectangle((image.Width - size) / 2, (image.Height - size) / 2, size, size))
                .Resize(TargetSize, TargetSize));

            using var ms = new MemoryStream();
            await image.SaveAsJpegAsync(ms, new JpegEncoder { Quality = 85 }, cancellationToken)
                .ConfigureAwait(false);
            return ms.ToArray();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "VCardPhotoDecoder: decode failed for {AttachmentId}", vcKey.AttachmentId);
            return null;
        }
    }

    /// <summary>
    /// Collects the value after the first colon of the first PHOTO line plus any following lines
    /// that start with a space or tab, as folded continuations; the first other line after that
    /// ends the scan.
    /// </summary>
    private static async Task<byte[]?> ExtractPhotoFromVCardAsync(string vcfPath, CancellationToken ct)
    {
        var text = await File.ReadAllTextAsync(vcfPath, ct).ConfigureAwait(false);
        // Splitting on \n and trimming \r below handles both LF and CRLF files.
        var lines = text.Split('\n');
        var chunks = new List<string>();
        var inPhoto = false;

        foreach (var raw in lines)
        {
            var line = raw.TrimEnd('\r');
            if (line.StartsWith("PHOTO", StringComparison.OrdinalIgnoreCase))
            {
                inPhoto = true;
                var colon = line.IndexOf(':');
                if (colon >= 0)
                    chunks.Add(line[(colon + 1)..]);
            }
            else if (inPhoto && (line.StartsWith(' ') || line.StartsWith('\t')))
            {
                chunks.Add(line.TrimStart());
            }
            else if (inPhoto)
            {
                break;
            }
        }

        // No collected PHOTO value means no photo.
        if (chunks.Count == 0) return null;

        try
        {
            // Invalid base64 gives null rather than an exception.
            return Convert.FromBase64String(string.Concat(chunks).Trim());
        }
        catch
        {
            return null;
        }
    }
}
