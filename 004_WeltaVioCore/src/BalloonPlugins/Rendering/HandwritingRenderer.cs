/*
 * Decodes a handwriting payload and draws its strokes in white on a transparent canvas, returning
 * PNG bytes or null when there is nothing to draw. It reuses HandwritingSummarizer for the
 * bounding box, width flag and coincidence flag, sizes the canvas from the frame's aspect ratio,
 * maps the bounding box onto the padded inner area, and draws each stroke as a path or, for
 * strokes that stay in one place, a filled dot. A payload whose points all share one position is
 * drawn as a single centred dot instead.
 */
using WeltaVio.Core.BalloonPlugins.Handwriting;
using SkiaSharp;

namespace WeltaVio.Core.BalloonPlugins.Rendering;

internal sealed class HandwritingRenderer
{
    private static readonly SKColor CanvasBackground = new(255, 255, 255, 0);

    private readonly HandwritingSummarizer _summarizer;

    internal HandwritingRenderer(HandwritingSummarizer summarizer)
    {
        _summarizer = summarizer;
    }

    internal byte[]? Render(ReadOnlySpan<byte> payload)
    {
        if (!HandwritingDecoder.TryDecode(payload, out HandwritingDecoded? decoded) || decoded is null)
        {
            return null;
        }

        // Checked before summarizing so an empty stroke list skips the pass; the same case would
        // also fail the width check below.
        if (decoded.Strokes.Count == 0)
        {
            return null;
        }

        HandwritingGeometry geometry = _summarizer.Summarize(decoded);
        // No point with Width above 0, including strokes that hold no points at all, yields no
        // image.
        if (!geometry.HasPositiveWidth)
        {
            return null;
        }

        int canvasW;
        int canvasH;
        if (decoded.Frame.IsValid)
        {
            int frameW = decoded.Frame.Width;
            int frameH = decoded.Frame.Height;
            // The longer side is fixed at 300 and the other follows the aspect: a 600x300 frame
            // gives 300x150, a 300x600 frame gives 150x300. Math.Max keeps a very thin frame from
            // rounding a side down to 0.
            float aspect = (float)frameW / frameH;

            const int canvasDimLimit = 300;
            if (aspect >= 1.0f)
            {
                canvasW = canvasDimLimit;
                canvasH = Math.Max(1, (int)MathF.Round(canvasDimLimit / aspect));
            }
            else
            {
                canvasH = canvasDimLimit;
                canvasW = Math.Max(1, (int)MathF.Round(canvasDimLimit * aspect));
            }
        }
        else
        {
            canvasW = BalloonRenderConstants.CanvasSize;
            canvasH = BalloonRenderConstants.CanvasSize;
        }

        const int padding = 12;

        using var bitmap = new SKBitmap(canvasW, canvasH, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(CanvasBackground);

        using var paint = new SKPaint
        {
            Color = SKColors.White,
            IsAntialias = true,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            Style = SKPaintStyle.Stroke,
        };

        // AllPointsCoincident is only true when at least one point exists, so First always finds a
        // non-empty stroke here. The scaling below would treat the zero-size bbox as 1x1, so this
        // case takes its own path.
        if (geometry.AllPointsCoincident)
        {
            float radius = ScaleDotRadius(decoded.Strokes.First(s => s.Points.Count > 0).Points[0].Width, canvasW, canvasH, padding);
            paint.Style = SKPaintStyle.Fill;
            canvas.DrawCircle(canvasW / 2f, canvasH / 2f, radius, paint);
            canvas.Flush();
            return BalloonPngEncoder.Encode(bitmap);
        }

        // Math.Max(1) avoids dividing by zero when all points share an X or a Y, for example a
        // straight vertical stroke.
        int bboxRawW = Math.Max(1, geometry.BboxExtentW);
        int bboxRawH = Math.Max(1, geometry.BboxExtentH);

        int innerW = Math.Max(1, canvasW - 2 * padding);
        int innerH = Math.Max(1, canvasH - 2 * padding);
        // X and Y are scaled separately, so the drawing is stretched to fill the inner area rather
        // than keeping its proportions. Example: a 300x150 canvas gives inner 276x126; a 100x50
        // bbox with MinX 20 gives scaleX 2.76, scaleY 2.52 and translationX 12 - 55.2 = -43.2, so
        // X 20 lands on the 12 pixel padding line.
        float scaleX = (float)innerW / bboxRawW;
        float scaleY = (float)innerH / bboxRawH;
        float translationX = padding - geometry.MinX * scaleX;
        float translationY = padding - geometry.MinY * scaleY;

        // The geometric mean gives one width factor under non-uniform scaling: with 2.76 and 2.52
        // it is about 2.64.
        float strokeScale = MathF.Sqrt(scaleX * scaleY);

        foreach (HandwritingStroke stroke in decoded.Strokes)
        {
            if (stroke.Points.Count == 0)
            {
                continue;
            }

            // A multi-point stroke whose points all sit at one spot would give a zero-length path,
            // so it is drawn as a dot like a one-point stroke.
            bool singleDotStroke = stroke.Points.Count == 1 || HandwritingSummarizer.AllStrokePointsCoincident(stroke);
            if (singleDotStroke)
            {
                HandwritingPoint dot = stroke.Points[0];
                float dotX = dot.X * scaleX + translationX;
                float dotY = dot.Y * scaleY + translationY;
                float radius = ScaleStrokeWidth(dot.Width, strokeScale) / 2f;

                // The shared paint's style is set in each branch because the previous stroke may
                // have left it as Fill or Stroke.
                paint.Style = SKPaintStyle.Fill;
                canvas.DrawCircle(dotX, dotY, radius, paint);
                continue;
            }

            paint.Style = SKPaintStyle.Stroke;
            using var path = new SKPath();

            for (int i = 0; i < stroke.Points.Count; i++)
            {
                HandwritingPoint point = stroke.Points[i];
                float px = point.X * scaleX + translationX;
                float py = point.Y * scaleY + translationY;

                if (i == 0)
                {
                    path.MoveTo(px, py);
                }
                else
                {
                    path.LineTo(px, py);
                }
            }

            // Only the first point's Width sets the width of the whole path. Example: width 3 at
            // scale 2.64 gives about 7.9 px, while width 10 gives 26.4, clamped to 8.
            paint.StrokeWidth = ScaleStrokeWidth(stroke.Points[0].Width, strokeScale);
            canvas.DrawPath(path, paint);
        }

        canvas.Flush();
        return BalloonPngEncoder.Encode(bitmap);
    }

    /// <summary>
    /// Map a raw stroke width onto the canvas by the bounding-box scale, clamped to
    /// 2-8 px. The result is a full stroke width (diameter); single-point strokes use
    /// half of it as the dot radius.
    /// </summary>
    private static float ScaleStrokeWidth(int rawWidth, float strokeScale)
        => Math.Clamp(rawWidth * strokeScale, 2f, 8f);

    /// <summary>
    /// Pick a readable on-canvas radius for the case where every decoded point shares
    /// the same X/Y. The raw width, normalised against 32 and clamped to 0.5-1.5, is
    /// turned into a fraction of the canvas's short axis so the dot is visible instead
    /// of being dwarfed by the 2-8 px clamp applied to multi-point strokes. The result
    /// is capped at half the smaller canvas extent so the dot stays inside the image.
    /// </summary>
    private static float ScaleDotRadius(int rawWidth, int canvasW, int canvasH, int padding)
    {
        // Example: a 300x300 canvas with padding 12 gives a short axis of 276; raw width 32
        // normalises to 1 for a radius of about 33.1, while raw width 8 normalises to 0.25, is
        // raised to 0.5 and gives about 16.6.
        int shortAxis = Math.Max(1, Math.Min(canvasW, canvasH) - 2 * padding);
        const float widthToRadiusFraction = 0.12f;
        const float normalisationWidth = 32.0f;

        float normalised = rawWidth / normalisationWidth;
        float clampedNormalised = Math.Clamp(normalised, 0.5f, 1.5f);

        float radius = shortAxis * widthToRadiusFraction * clampedNormalised;
        // The cap is applied after the 3 px floor, so on a very small canvas the cap wins: a 20x20
        // canvas gives a short axis of 1 and a radius of 0.5.
        return Math.Min(Math.Max(radius, 3f), shortAxis / 2f);
    }
}
