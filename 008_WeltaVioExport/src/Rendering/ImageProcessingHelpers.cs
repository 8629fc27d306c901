using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace WeltaVio.Export.Rendering;

internal static class ImageProcessingHelpers
{
    private const int MaxSourceImageBytes = 20 * 1024 * 1024;
    private const int MaxImageDecodePixels = 400;
    private const int MaxDerivativeSourceBytes = 200 * 1024 * 1024;

    /// <summary>
    /// Image decoder configuration (ImageSharp 2.x). No HEIF/HEIC/AVIF module is served for it, so
    /// those formats fail to decode and callers treat them as undecodable (no derivative).
    /// </summary>
    internal static readonly Configuration HeicAwareDecoderOptions = Configuration.Default;

    internal static byte[]? CircleCropToPng(byte[] data, int displaySize)
    {
        // Oversized input is rejected before any decoding is attempted.
        if (data.Length > MaxSourceImageBytes)
        {
            return null;
        }

        try
        {
            Image image;
            try
            {
                // Try HEIC-aware decode first, fall back to standard
                image = Image.Load(HeicAwareDecoderOptions, data);
            }
            catch
            {
                image = Image.Load(data);
            }
            using (image)
            {
                // Orientation is applied before measuring, so width and height below are the
                // displayed ones rather than the stored ones.
                image.Mutate(ctx => ctx.AutoOrient());
                // Caps the longer side at 400 while keeping aspect ratio; smaller images are never
                // upscaled here. The displaySize argument is not used by this method.
                if (image.Width > MaxImageDecodePixels || image.Height > MaxImageDecodePixels)
                {
                    image.Mutate(ctx => ctx.Resize(new ResizeOptions
                    {
                        Size = new Size(MaxImageDecodePixels, MaxImageDecodePixels),
                        Mode = ResizeMode.Max,
                    }));
                }

                // The circle is inscribed in the shorter side, so a 400x300 image gives a 300x300
                // square; the longer side is trimmed evenly from both ends.
                var size = Math.Min(image.Width, image.Height);
                using var cropped = image.CloneAs<Rgba32>();
                cropped.Mutate(ctx => ctx.Resize(new ResizeOptions
                {
                    Size = new Size(size, size),
                    Mode = ResizeMode.Crop,
                    Position = AnchorPositionMode.Center,
                }));

                var cx = size / 2f;
                var radiusSq = (size / 2f) * (size / 2f);
                for (var y = 0; y < size; y++)
                {
                    for (var x = 0; x < size; x++)
                    {
                        // Pixel centres are tested (x + 0.5), which keeps the mask symmetric; with
                        // size 300, centre 150 and radius squared 22500, corner pixel (0,0) lies
                        // outside and becomes fully transparent.
                        var dx = x + 0.5f - cx;
                        var dy = y + 0.5f - cx;
                        if ((dx * dx) + (dy * dy) > radiusSq)
                        {
                            cropped[x, y] = new Rgba32(0, 0, 0, 0);
                        }
                    }
                }

                using var ms = new MemoryStream();
                // RgbWithAlpha is required so the cleared corners stay transparent in the written
                // PNG.
                cropped.SaveAsPng(ms, new PngEncoder { ColorType = PngColorType.RgbWithAlpha });
                return ms.ToArray();
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Resize and center-crop an image to the aspect ratio of the given target dimensions.
    /// Returns the resized image as JPEG bytes, or null if resize fails or source is invalid.
    /// </summary>
    internal static byte[]? ResizeToFit(byte[] data, int targetWidth, int targetHeight)
    {
        if (data.Length > MaxSourceImageBytes)
        {
            return null;
        }

        if (targetWidth <= 0 || targetHeight <= 0)
        {
            return null;
        }

        try
        {
            Image image;
            try
            {
                image = Image.Load(HeicAwareDecoderOptions, data);
            }
            catch
            {
                image = Image.Load(data);
            }
            using (image)
            {
                const int maxMosaicScale = 400;
                // Scales the target up so its larger side reaches 400, never below 1x. For a
                // 100x50 target the factor is min(4, 8) = 4, giving a 400x200 crop; a 1000x500
                // target keeps factor 1.
                var scaleFactor = Math.Max(1f, Math.Min((float)maxMosaicScale / targetWidth, (float)maxMosaicScale / targetHeight));
                var cropW = (int)Math.Round(targetWidth * scaleFactor);
                var cropH = (int)Math.Round(targetHeight * scaleFactor);

                // Crop mode fills the whole box and trims the overflow evenly from both sides.
                image.Mutate(ctx => ctx.Resize(new ResizeOptions
                {
                    Size = new Size(cropW, cropH),
                    Mode = ResizeMode.Crop,
                    Position = AnchorPositionMode.Center,
                }));

                using var ms = new MemoryStream();
                image.SaveAsJpeg(ms, new JpegEncoder { Quality = 85 });
                return ms.ToArray();
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Convert a source image (HEIC, HEIF, AVIF or any format ImageSharp decodes natively)
    /// to a full-resolution standard PNG.
    /// Preserves entire original image — no cropping or resizing.
    /// Returns null if conversion fails or source is invalid.
    /// </summary>
    internal static byte[]? DerivativeToPng(byte[] sourceBytes)
    {
        // Null and empty input also return null here; the limit for full-size copies is ten times
        // the one used for thumbnails.
        if (sourceBytes == null || sourceBytes.Length == 0 || sourceBytes.Length > MaxDerivativeSourceBytes)
        {
            return null;
        }

        try
        {
            // Load using HeicAware decoder first, fall back to generic
            Image<Rgba32> image;
            try
            {
                image = Image.Load<Rgba32>(HeicAwareDecoderOptions, sourceBytes);
            }
            catch
            {
                image = Image.Load<Rgba32>(sourceBytes);
            }

            // No resizing or orientation step is applied, so the PNG keeps the stored pixel
            // dimensions.
            using (image)
            {
                using var ms = new MemoryStream();
                image.Save(ms, new PngEncoder());
                return ms.ToArray();
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Convert a standalone source file (e.g. raw .heic on disk) to full-resolution PNG bytes.
    /// Returns null if file cannot be read or conversion fails.
    /// </summary>
    internal static byte[]? DerivativeFileToPng(string sourcePath)
    {
        try
        {
            // The whole file is read into memory before the size limit is checked.
            var bytes = File.ReadAllBytes(sourcePath);
            return DerivativeToPng(bytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Determine whether an attachment's mime type or filename indicates a non-PNG source format
    /// that requires a derivative PNG sidecar for PDF/mosaic consumers.
    /// Only targets formats that may be problematic for PDF/mosaic (HEIC/HEIF/AVIF).
    /// Standard JPEG/PNG/BMP/GIF/WebP/TIFF pass through natively via ImageSharp.
    /// </summary>
    internal static bool RequiresDerivative(string? mimeType, string? fileName)
    {
        // A matching mime type alone is enough; the file name is checked only when the mime type
        // does not match.
        if (!string.IsNullOrEmpty(mimeType))
        {
            if (mimeType.Equals("image/heic", StringComparison.OrdinalIgnoreCase)
                || mimeType.Equals("image/heif", StringComparison.OrdinalIgnoreCase)
                || mimeType.Equals("image/avif", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        if (!string.IsNullOrEmpty(fileName))
        {
            // Only the last extension counts, so "a.heic.jpg" does not match while "a.jpg.heic"
            // does.
            var ext = Path.GetExtension(fileName);
            if (ext.Equals(".heic", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".heif", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".avif", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Compute the derivative archive path from a source archive name.
    /// E.g. "Attachments/78/36/X_original.heic" → "Attachments/78/36/X_original.png".
    /// </summary>
    internal static string ToDerivativeArchiveName(string sourceArchiveName)
    {
        // Only the final extension is replaced; a name with no extension has ".png" appended.
        return Path.ChangeExtension(sourceArchiveName, ".png");
    }
}
