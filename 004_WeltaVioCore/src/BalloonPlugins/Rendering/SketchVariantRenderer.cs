using WeltaVio.Core.BalloonPlugins.DigitalTouch;
using WeltaVio.Core.BalloonPlugins.DigitalTouch.Variants;
using SkiaSharp;

namespace WeltaVio.Core.BalloonPlugins.Rendering;

/// <summary>
/// Renders one filled dot per colour of the sketch's colour block, laid out
/// in a horizontal row across the middle of a transparent 300×300 canvas.
/// </summary>
/// <remarks>
/// When <c>Colors.Count</c> is zero the renderer returns null.
/// </remarks>
internal sealed class SketchVariantRenderer : IDigitalTouchVariantRenderer
{
    private const int CanvasSize = 300;

    private static readonly SKColor CanvasBackground = new(255, 255, 255, 0);

    public bool CanRender(DigitalTouchDecoded decoded)
        => decoded.Payload is SketchPayload sketch && sketch.Colors.Count > 0;

    public byte[]? Render(DigitalTouchDecoded decoded)
    {
        if (decoded.Payload is not SketchPayload sketch)
        {
            return null;
        }

        // Also checked here because Render can be called without CanRender; with no colours there
        // would be nothing to draw.
        if (sketch.Colors.Count == 0)
        {
            return null;
        }

        int size = CanvasSize;
        using var bitmap = new SKBitmap(size, size, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(CanvasBackground);

        int colourCount = sketch.Colors.Count;
        // The radius shrinks as colours are added and is capped at 24. With 3 colours, 300/8 =
        // 37.5, so the cap applies; with 10 colours it is 300/22 ≈ 13.6.
        float dotRadius = Math.Min(size / (colourCount * 2f + 2f), 24f);
        // This leaves a 12 px margin on each side and splits the remaining 276 px into count+1
        // gaps, so the dots sit strictly between the margins.
        float spacing = (size - 24f) / (colourCount + 1f);
        float cy = size / 2f;

        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };

        for (int i = 0; i < colourCount; i++)
        {
            var c = sketch.Colors[i];
            paint.Color = new SKColor(c.R, c.G, c.B, c.A);
            float cx = 12f + spacing * (i + 1);
            canvas.DrawCircle(cx, cy, dotRadius, paint);
        }

        canvas.Flush();
        return BalloonPngEncoder.Encode(bitmap);
    }
}
