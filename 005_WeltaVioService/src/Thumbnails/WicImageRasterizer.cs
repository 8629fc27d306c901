using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WeltaVio.Service.Thumbnails
{
    /// <summary>
    /// Cheap raw-media → PNG transcoder used by the thumbnail pipeline for HEIC
    /// attachments and Genmoji assets. WIC is preinstalled on every supported
    /// Windows version, so this avoids pulling in FFmpeg or LibHeif for what is
    /// otherwise a pure decode → resize → encode pass.
    /// </summary>
    /// <remarks>
    /// Marked internal to match Windows.Media types living outside Service's
    /// ABI surface — exposing <see cref="BitmapSource"/> publicly would force
    /// every consumer of Service to take a System.Windows.Media.Imaging
    /// dependency.
    /// </remarks>
    internal static class WicImageRasterizer
    {
        // Guard against pathological inputs. A 50 MB ceiling is generous for any
        // realistic HEIC / Genmoji source; raw bitmaps that big are rejected so
        // a malicious or corrupt file can't drive the WIC allocator into the
        // multi-GB range.
        private const int MaxSourceBytes = 50 * 1024 * 1024;

        // The byte cap does not bound what a small compressed file decodes to, so the frame size
        // its header declares is capped too: 128 M pixels (512 MB at 4 bytes a pixel), well above a
        // 48 MP photo or a panorama.
        private const long MaxSourcePixels = 128L * 1024 * 1024;

        /// <summary>
        /// Decodes the first frame of <paramref name="sourceBytes"/>, downsamples
        /// (never upsamples) to at most <paramref name="targetHeightPx"/> tall,
        /// and re-encodes to PNG.
        /// </summary>
        /// <returns>PNG bytes on success, <c>null</c> on any decode / encode failure.</returns>
        public static byte[]? RasterizeToPng(byte[] sourceBytes, int targetHeightPx)
            => EncodeResized(sourceBytes, targetHeightPx, () => new PngBitmapEncoder());

        /// <summary>
        /// Decodes the first frame of <paramref name="sourceBytes"/>, downsamples
        /// (never upsamples) to at most <paramref name="targetHeightPx"/> tall,
        /// and re-encodes to JPEG at the given quality.
        /// </summary>
        /// <param name="sourceBytes">Raw source bytes (HEIC, PNG, or other WIC-supported source).</param>
        /// <param name="targetHeightPx">Maximum output height in pixels.</param>
        /// <param name="quality">JPEG quality 1–100.</param>
        /// <returns>JPEG bytes on success, <c>null</c> on any decode / encode failure.</returns>
        /// <remarks>
        /// JPEG output drops the alpha channel. Callers should use
        /// <see cref="ThumbnailFormat.Jpeg"/> only for sources that
        /// have no meaningful transparency — photos, HEIC captures.
        /// </remarks>
        public static byte[]? RasterizeToJpeg(byte[] sourceBytes, int targetHeightPx, int quality)
        {
            // Quality outside 1–100 throws here, before the size and decode checks that would
            // otherwise turn bad input into null.
            ArgumentOutOfRangeException.ThrowIfLessThan(quality, 1);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(quality, 100);
            return EncodeResized(sourceBytes, targetHeightPx,
                () => new JpegBitmapEncoder { QualityLevel = quality });
        }

        /// <summary>
        /// Shared decode → resize → encode pipeline used by both PNG and JPEG
        /// output paths. Any failure collapses to <c>null</c>.
        /// </summary>
        private static byte[]? EncodeResized(byte[] sourceBytes, int targetHeightPx, Func<BitmapEncoder> encoderFactory)
        {
            // Null, empty and oversized input return null without touching WIC, so the 50 MB cap
            // is enforced before any allocation the decoder would make.
            if (sourceBytes is null || sourceBytes.Length == 0 || sourceBytes.Length > MaxSourceBytes)
            {
                return null;
            }
            // A zero or negative height would give a zero or negative scale, so it is rejected up
            // front.
            if (targetHeightPx <= 0)
            {
                return null;
            }

            try
            {
                BitmapSource? resized = DecodeAndResize(sourceBytes, targetHeightPx);
                if (resized is null)
                {
                    return null;
                }

                // The factory builds a new encoder on each call because a WIC encoder can only be
                // saved once.
                BitmapEncoder encoder = encoderFactory();
                encoder.Frames.Add(BitmapFrame.Create(resized));
                using MemoryStream ms = new();
                encoder.Save(ms);
                return ms.ToArray();
            }
            catch
            {
                // Every exception, including WIC's COM and format errors, becomes null, which
                // matches the documented contract.
                return null;
            }
        }

        private static BitmapSource? DecodeAndResize(byte[] sourceBytes, int targetHeightPx)
        {
            // None reads only the header, so the declared size is checked before OnLoad below
            // decodes every pixel.
            BitmapFrame header = BitmapDecoder.Create(
                new MemoryStream(sourceBytes, writable: false),
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.None).Frames[0];
            if ((long)header.PixelWidth * header.PixelHeight > MaxSourcePixels)
            {
                return null;
            }

            using MemoryStream ms = new(sourceBytes, writable: false);
            // OnLoad reads all pixels before the using block disposes the stream, so the frames
            // returned stay valid after the MemoryStream is gone.
            BitmapDecoder decoder = BitmapDecoder.Create(
                ms,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);

            if (decoder.Frames.Count == 0)
            {
                return null;
            }

            // Only the first frame is used; later frames in multi-frame sources are ignored.
            BitmapFrame frame = decoder.Frames[0];

            // Read EXIF orientation (HEIC stores 270°-rotated frames and relies
            // on EXIF to indicate the intended viewing orientation). WIC's
            // /app1/ifd/ query returns ushort orientation; treat any decode
            // failure as "no orientation tag" rather than failing the whole
            // attachment.
            ushort orientation = 1;
            if (frame.Metadata is BitmapMetadata bm)
            {
                try
                {
                    // Tag 274 is the EXIF orientation; the System.Photo path is tried when the IFD
                    // path returns null.
                    object? tag = bm.GetQuery("/app1/ifd/{ushort=274}")
                               ?? bm.GetQuery("System.Photo.Orientation");
                    // Only a ushort is accepted; any other tag type leaves orientation at 1, which
                    // means no transform.
                    if (tag is ushort o) orientation = o;
                }
                catch
                {
                    // Query path missing on some WIC builds — fall through.
                }
            }

            // Orientation is applied before measuring, so a 90° or 270° turn swaps width and
            // height and the height limit applies to the upright image.
            BitmapSource oriented = ApplyOrientation(frame, orientation);
            int height = oriented.PixelHeight;
            // Images already within the limit come back unscaled, so output is never enlarged.
            if (height <= targetHeightPx)
            {
                return oriented;
            }

            // Uniform scale keeps the aspect ratio, e.g. a 4032-tall frame with target 400 gives
            // 400/4032 ≈ 0.0992 on both axes.
            double scale = (double)targetHeightPx / height;
            ScaleTransform? t = new(scale, scale);
            return new TransformedBitmap(oriented, t);
        }

        private static BitmapSource ApplyOrientation(BitmapSource source, ushort orientation)
        {
            // Values 2–8 follow the EXIF orientation table, and values 1, 0 or anything else leave
            // the frame as it is.
            Transform? t = orientation switch
            {
                2 => new ScaleTransform(-1, 1),
                3 => new RotateTransform(180),
                4 => new ScaleTransform(1, -1),
                5 => Compose(new RotateTransform(90), new ScaleTransform(-1, 1)),
                6 => new RotateTransform(90),
                7 => Compose(new RotateTransform(270), new ScaleTransform(-1, 1)),
                8 => new RotateTransform(270),
                _ => null,
            };
            return t is null ? source : new TransformedBitmap(source, t);
        }

        /// <summary>
        /// TransformGroup applies its children in order, so the rotation runs before the mirror;
        /// swapping them would change the result for 5 and 7.
        /// </summary>
        private static Transform Compose(Transform first, Transform second)
        {
            var group = new TransformGroup();
            group.Children.Add(first);
            group.Children.Add(second);
            return group;
        }
    }
}
