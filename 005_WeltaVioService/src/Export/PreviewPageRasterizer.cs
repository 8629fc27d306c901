using System.Runtime.InteropServices;
using PDFtoImage;
using SkiaSharp;

namespace WeltaVio.Service.Export;

/// <summary>
/// Rasterizes one page of a preview's PDF to a lossless PNG.
///
/// <para>Pages are rendered at <see cref="RenderDpi"/> with anti-aliasing on and
/// without the annotation layer, so link actions are not baked into the pixels;
/// link regions are reported separately by <see cref="PdfLinkAnnotationReader"/>.</para>
/// </summary>
public sealed class PreviewPageRasterizer
{
    /// <summary>
    /// Resolution at which preview pages are rendered.
    /// </summary>
    internal const int RenderDpi = 96;

    /// <summary>
    /// PNG is lossless; SkiaSharp ignores the quality for it, but the argument is required.
    /// </summary>
    private const int PngEncodeQuality = 100;

    public int GetPageCount(ReadOnlyMemory<byte> pdfBytes)
    {
        if (pdfBytes.IsEmpty)
            return 0;

        using var stream = CreateStream(pdfBytes);
        // leaveOpen avoids a second dispose; the using statement still owns the stream.
        return PDFtoImage.Conversion.GetPageCount(stream, leaveOpen: true);
    }

    /// <summary>
    /// Renders <paramref name="pageIndex"/> to lossless PNG. Returns false — and
    /// leaves <paramref name="pngBytes"/> null — when the bytes are empty or the
    /// page does not exist.
    /// </summary>
    public bool TryRenderPageToPng(ReadOnlyMemory<byte> pdfBytes, int pageIndex, out byte[]? pngBytes, CancellationToken cancellationToken)
    {
        pngBytes = null;
        if (pdfBytes.IsEmpty || pageIndex < 0)
            return false;

        cancellationToken.ThrowIfCancellationRequested();

        using var stream = CreateStream(pdfBytes);
        // The page count is checked first so a bad index returns false instead of throwing from
        // the render call.
        if (pageIndex >= PDFtoImage.Conversion.GetPageCount(stream, leaveOpen: true))
            return false;

        cancellationToken.ThrowIfCancellationRequested();
        // Counting pages reads the stream, so it must be rewound before rendering.
        stream.Position = 0;

        var options = new RenderOptions(
            Dpi: RenderDpi,
            Width: null,
            Height: null,
            WithAnnotations: false,
            WithFormFill: false,
            WithAspectRatio: false,
            Rotation: PdfRotation.Rotate0,
            AntiAliasing: PdfAntiAliasing.All);

        SKBitmap? rendered = null;
        try
        {
            // The bitmap is disposed in finally even when encoding throws.
            rendered = PDFtoImage.Conversion.ToImage(stream, (Index)pageIndex, leaveOpen: true, options: options);
            using var data = rendered.Encode(SKEncodedImageFormat.Png, PngEncodeQuality);
            pngBytes = data.ToArray();
            return true;
        }
        finally
        {
            rendered?.Dispose();
        }
    }

    /// <summary>
    /// Wraps the preview's bytes without copying whenever the buffer is array-backed;
    /// the copying constructor is only the fallback.
    /// </summary>
    private static MemoryStream CreateStream(ReadOnlyMemory<byte> pdfBytes)
    {
        // The stream shares the caller's array, so the bytes must not change while the stream is
        // in use.
        if (MemoryMarshal.TryGetArray(pdfBytes, out ArraySegment<byte> segment) && segment.Array is not null)
            return new MemoryStream(segment.Array, segment.Offset, segment.Count, writable: false);

        return new MemoryStream(pdfBytes.ToArray(), writable: false);
    }
}
