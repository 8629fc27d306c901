/*
 * Draws one filled circle in the tap's colour on a transparent 300×300 bitmap and returns the PNG
 * bytes from BalloonPngEncoder.
 */
using WeltaVio.Core.BalloonPlugins.DigitalTouch;
using WeltaVio.Core.BalloonPlugins.DigitalTouch.Variants;
using SkiaSharp;

namespace WeltaVio.Core.BalloonPlugins.Rendering;

/// <summary>
/// Renders a solid filled circle in the tap trail colour centered in a
/// transparent 300×300 canvas.
/// </summary>
internal sealed class TapVariantRenderer : IDigitalTouchVariantRenderer
{
    private const int CanvasSize = 300;
    private static readonly SKColor CanvasBackground = new(255, 255, 255, 0);

    public bool CanRender(DigitalTouchDecoded decoded)
        => decoded.Payload is TapPayload;

    public byte[]? Render(DigitalTouchDecoded decoded)
    {
        if (decoded.Payload is not TapPayload tap)
        {
            return null;
        }

        // The first four colour bytes are taken as R, G, B, A, and any further bytes are ignored.
        // With fewer than four bytes, an opaque (255, 45, 85) is used instead.
        var colour = tap.Color.Length >= 4
            ? new SKColor(tap.Color.Span[0], tap.Color.Span[1], tap.Color.Span[2], tap.Color.Span[3])
            : new SKColor(255, 45, 85); // default Digital Touch red

        int size = CanvasSize;
        using var bitmap = new SKBitmap(size, size, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(CanvasBackground);

        using var paint = new SKPaint { Color = colour, IsAntialias = true, Style = SKPaintStyle.Fill };
        // (300 − 24) / 2 gives a radius of 138, which leaves a 12-pixel transparent margin to
        // every edge.
        float radius = (size - 24) / 2f;
        canvas.DrawCircle(size / 2f, size / 2f, radius, paint);
        canvas.Flush();

        return BalloonPngEncoder.Encode(bitmap);
    }
}
