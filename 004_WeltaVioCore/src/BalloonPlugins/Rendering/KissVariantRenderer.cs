/*
 * Draws a fixed pair of filled red lip shapes on a 300×300 transparent bitmap and returns the PNG
 * bytes from BalloonPngEncoder. Only the payload's type is checked; none of its contents affect
 * the image. CanRender and Render apply the same KissPayload test, so Render returns null only
 * when called with another payload type.
 */
using WeltaVio.Core.BalloonPlugins.DigitalTouch;
using WeltaVio.Core.BalloonPlugins.DigitalTouch.Variants;
using SkiaSharp;

namespace WeltaVio.Core.BalloonPlugins.Rendering;

/// <summary>
/// Renders two red lip shapes (the kiss animation frame) centred in a
/// transparent 300×300 canvas.
///
/// The image is static, consistent with the heartbeat renderer.
/// </summary>
internal sealed class KissVariantRenderer : IDigitalTouchVariantRenderer
{
    private const int CanvasSize = 300;

    /// <summary>
    /// The alpha of 0 makes the white clear colour fully transparent, and the unpremultiplied
    /// bitmap stores the RGB values as given.
    /// </summary>
    private static readonly SKColor CanvasBackground = new(255, 255, 255, 0);
    private static readonly SKColor LipRed = new(0xFF, 0x2D, 0x55);

    public bool CanRender(DigitalTouchDecoded decoded)
        => decoded.Payload is KissPayload;

    public byte[]? Render(DigitalTouchDecoded decoded)
    {
        if (decoded.Payload is not KissPayload)
        {
            return null;
        }

        int size = CanvasSize;
        using var bitmap = new SKBitmap(size, size, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(CanvasBackground);

        float cx = size / 2f;
        float topY = size / 2f;
        // With size 300, cx and topY are 150, halfW is 135 and halfH is 66, so both lips span x
        // from 15 to 285.
        float halfW = size * 0.45f;
        float halfH = size * 0.22f;

        using var paint = new SKPaint { Color = LipRed, IsAntialias = true, Style = SKPaintStyle.Fill };

        // Upper lip: a flattened arc shape, opening upward.
        using var upper = new SKPath();
        // Both lips start and end at the same two corners, (15, 143.4) and (285, 143.4), so the
        // shapes meet at the mouth's ends.
        upper.MoveTo(cx - halfW, topY - halfH * 0.1f);
        upper.CubicTo(cx - halfW * 0.5f, topY - halfH * 1.4f,
                      cx - halfW * 0.15f, topY - halfH * 0.5f,
                      cx, topY - halfH * 0.3f);
        upper.CubicTo(cx + halfW * 0.15f, topY - halfH * 0.5f,
                      cx + halfW * 0.5f, topY - halfH * 1.4f,
                      cx + halfW, topY - halfH * 0.1f);
        // This closing curve bends down to about topY + 0.4·halfH. The lower lip's second curve
        // uses the same points, so the two shapes share this seam.
        upper.CubicTo(cx + halfW * 0.5f, topY + halfH * 0.4f,
                      cx - halfW * 0.5f, topY + halfH * 0.4f,
                      cx - halfW, topY - halfH * 0.1f);
        upper.Close();
        canvas.DrawPath(upper, paint);

        // Lower lip: mirrored flattened arc, opening downward.
        using var lower = new SKPath();
        lower.MoveTo(cx - halfW, topY - halfH * 0.1f);
        // Control points 1.5·halfH below the centre, about y 249, pull the lower lip's outer edge
        // downward.
        lower.CubicTo(cx - halfW * 0.5f, topY + halfH * 1.5f,
                      cx + halfW * 0.5f, topY + halfH * 1.5f,
                      cx + halfW, topY - halfH * 0.1f);
        lower.CubicTo(cx + halfW * 0.5f, topY + halfH * 0.4f,
                      cx - halfW * 0.5f, topY + halfH * 0.4f,
                      cx - halfW, topY - halfH * 0.1f);
        lower.Close();
        canvas.DrawPath(lower, paint);

        // Flushing before encoding makes sure every queued draw has reached the bitmap's pixels.
        canvas.Flush();
        return BalloonPngEncoder.Encode(bitmap);
    }
}
