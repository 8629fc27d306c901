using WeltaVio.Core.BalloonPlugins.DigitalTouch;
using WeltaVio.Core.BalloonPlugins.DigitalTouch.Variants;
using SkiaSharp;

namespace WeltaVio.Core.BalloonPlugins.Rendering;

/// <summary>
/// Renders a red heart (filled path) centred in a transparent 300×300
/// canvas. Draws a grey heart instead when <c>HeartBrokenAt</c> is greater
/// than zero, signalling a broken heart.
///
/// This renderer produces a static image.
/// </summary>
internal sealed class HeartbeatVariantRenderer : IDigitalTouchVariantRenderer
{
    private const int CanvasSize = 300;

    private static readonly SKColor CanvasBackground = new(255, 255, 255, 0);
    private static readonly SKColor HeartRed = new(0xFF, 0x2D, 0x55);
    private static readonly SKColor HeartGrey = new(0x99, 0x99, 0x99);

    public bool CanRender(DigitalTouchDecoded decoded)
        => decoded.Payload is HeartbeatPayload;

    public byte[]? Render(DigitalTouchDecoded decoded)
    {
        if (decoded.Payload is not HeartbeatPayload hb)
        {
            return null;
        }

        int size = CanvasSize;
        // Unpremultiplied RGBA keeps the fully transparent background from darkening the
        // anti-aliased edges in the PNG.
        using var bitmap = new SKBitmap(size, size, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var canvas = new SKCanvas(bitmap);
        // Alpha 0 makes the white irrelevant; the canvas stays transparent wherever the heart
        // isn't drawn.
        canvas.Clear(CanvasBackground);

        // Any positive HeartBrokenAt turns the heart grey; zero or negative keeps it red.
        var colour = hb.HeartBrokenAt > 0 ? HeartGrey : HeartRed;
        using var paint = new SKPaint { Color = colour, IsAntialias = true, Style = SKPaintStyle.Fill };

        var heartPath = BuildHeartPath(size);
        canvas.DrawPath(heartPath, paint);
        canvas.Flush();

        return BalloonPngEncoder.Encode(bitmap);
    }

    // Constructs a standard heart outline path centred in the canvas.
    internal static SKPath BuildHeartPath(int size)
    {
        float cx = size / 2f;
        float top = size / 2f;
        float r = size * 0.35f;
        var path = new SKPath();
        // Starts at the bottom tip: with size 300, r is 105, so the tip sits at y = 150 + 136.5 =
        // 286.5, inside the canvas.
        path.MoveTo(cx, top + r * 1.3f);
        // Control points at cx ± 2r (±210) overshoot the canvas, but the curve itself stays much
        // narrower; the dip between the lobes ends at y = 139.5.
        path.CubicTo(cx - r * 2f, top + r * 0.5f, cx - r * 2f, top - r * 0.8f, cx, top - r * 0.1f);
        path.CubicTo(cx + r * 2f, top - r * 0.8f, cx + r * 2f, top + r * 0.5f, cx, top + r * 1.3f);
        path.Close();
        return path;
    }
}
