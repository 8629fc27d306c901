/*
 * Draws a fixed 300 by 300 pixel PNG for decoded payloads of the fireball variant: a disc filled
 * with a two-colour radial gradient on a transparent canvas. CanRender and Render test the same
 * payload type, so Render returns null only when given a payload that CanRender would reject.
 */
using WeltaVio.Core.BalloonPlugins.DigitalTouch;
using WeltaVio.Core.BalloonPlugins.DigitalTouch.Variants;
using SkiaSharp;

namespace WeltaVio.Core.BalloonPlugins.Rendering;

internal sealed class FireballVariantRenderer : IDigitalTouchVariantRenderer
{
    /// <summary>
    /// Alpha 0 makes the cleared canvas fully transparent, so only the disc carries colour.
    /// </summary>
    private static readonly SKColor CanvasBackground = new(255, 255, 255, 0);

    public bool CanRender(DigitalTouchDecoded decoded)
        => decoded.Payload is FireballPayload;

    public byte[]? Render(DigitalTouchDecoded decoded)
    {
        if (decoded.Payload is not FireballPayload)
        {
            return null;
        }

        const int canvasSize = 300;
        using var bitmap = new SKBitmap(canvasSize, canvasSize, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(CanvasBackground);

        var centre = new SKPoint(canvasSize / 2f, canvasSize / 2f);
        // (300 - 24) / 2 = 138, which leaves a 12 pixel margin on every side of the disc.
        float radius = (canvasSize - 24) / 2f;

        // Clamp holds the end colour beyond the radius, but the disc ends at that radius anyway.
        using var shader = SKShader.CreateRadialGradient(
            centre,
            radius,
            new[]
            {
                new SKColor(0xFF, 0xCC, 0x00),
                new SKColor(0xFF, 0x3B, 0x00),
            },
            null,
            SKShaderTileMode.Clamp);

        using var paint = new SKPaint { IsAntialias = true, Shader = shader };
        canvas.DrawCircle(centre, radius, paint);
        canvas.Flush();

        return BalloonPngEncoder.Encode(bitmap);
    }
}
