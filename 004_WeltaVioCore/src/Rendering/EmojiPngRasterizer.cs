/*
 * Renders a text glyph to PNG bytes with SkiaSharp. It draws the glyph at four times the requested
 * scale onto a transparent bitmap sized generously around it. It then scans the alpha channel to
 * find the drawn pixels and copies that box, plus a small margin, into a new bitmap for encoding.
 * Results are memoized per glyph and height. The typeface is resolved lazily on the first render
 * and reused afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using SkiaSharp;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// Rasterizes a color-emoji glyph (<c>Segoe UI Emoji</c>) to a tight-cropped PNG
/// for the HTML pipeline.
/// </summary>
public static class EmojiPngRasterizer
{
    /// <summary>
    /// The bitmap is never scaled back down here, so output is oversampled. For example, heightPx
    /// 20 gives emSize 20 × 1.4 × 4 = 112.
    /// </summary>
    private const float Oversample = 4f;
    private const float EmSizeFactor = 1.4f;
    private const int CropMarginPx = 3;

    /// <summary>
    /// GetOrAdd can run the factory more than once for the same key under contention, but only one
    /// result is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Glyph, int Height), byte[]?> Cache = new();

    private static readonly Lazy<SKTypeface> EmojiTypeface = new(LoadEmojiTypeface);

    /// <summary>
    /// Returns the PNG bytes for <paramref name="glyph"/> rendered for a line height of
    /// <paramref name="heightPx"/>, tight-cropped with a small transparent margin. Results are
    /// cached per glyph and height. Returns null if <paramref name="glyph"/> is blank or
    /// <paramref name="heightPx"/> is non-positive.
    /// </summary>
    public static byte[]? Rasterize(string? glyph, int heightPx)
    {
        if (string.IsNullOrWhiteSpace(glyph) || heightPx <= 0)
            return null;

        return Cache.GetOrAdd((glyph!, heightPx), key => RenderToPng(key.Glyph, key.Height));
    }

    private static byte[]? RenderToPng(string glyph, int heightPx)
    {
        var typeface = EmojiTypeface.Value;
        float emSize = heightPx * EmSizeFactor * Oversample;

        using var paint = new SKPaint { IsAntialias = true, Color = SKColors.Black };
        using var font = new SKFont(typeface, emSize) { Edging = SKFontEdging.SubpixelAntialias, Subpixel = true };

        // Width is the larger of the measured advance and one em, plus half an em of slack. Height
        // is 1.5 em, so emSize 112 gives a height of 168.
        int oversizedWidth = (int)Math.Ceiling(Math.Max(font.MeasureText(glyph, paint), emSize) + emSize * 0.5f);
        int oversizedHeight = (int)Math.Ceiling(emSize * 1.5f);

        using var surface = new SKBitmap(new SKImageInfo(oversizedWidth, oversizedHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(surface))
        {
            canvas.Clear(SKColors.Transparent);
            // Draw the shaped text blob at the baseline; fall back to plain text
            // drawing when no blob can be created.
            using var blob = SKTextBlob.Create(glyph, font);
            if (blob is not null)
                canvas.DrawText(blob, emSize * 0.25f, emSize * 1.1f, paint);
            else
                canvas.DrawText(glyph, emSize * 0.25f, emSize * 1.1f, font, paint);
            canvas.Flush();
        }

        using var cropped = CropToAlphaBounds(surface);
        using var image = SKImage.FromBitmap(cropped);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    private static SKBitmap CropToAlphaBounds(SKBitmap src)
    {
        int w = src.Width, h = src.Height;
        // The minimums start past the edge and the maximums at -1, so the first opaque pixel
        // replaces them. A maxX still below zero means nothing was found.
        int minX = w, minY = h, maxX = -1, maxY = -1;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Alpha below 8 counts as empty, so faint antialiasing fringe does not widen the
                // crop.
                if (src.GetPixel(x, y).Alpha < 8)
                    continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }

        // With no visible pixels, a full-size copy is returned instead of a zero-sized bitmap.
        if (maxX < 0)
        {
            var empty = new SKBitmap(src.Info);
            src.CopyTo(empty);
            return empty;
        }

        // The margin is clamped to the bitmap edges. For example, minX 20, maxX 99 and margin 3
        // give x0 17 and wOut min(w − 17, 86).
        int x0 = Math.Max(0, minX - CropMarginPx);
        int y0 = Math.Max(0, minY - CropMarginPx);
        int wOut = Math.Min(w - x0, maxX - minX + 1 + CropMarginPx * 2);
        int hOut = Math.Min(h - y0, maxY - minY + 1 + CropMarginPx * 2);

        var dst = new SKBitmap(new SKImageInfo(wOut, hOut, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(dst);
        canvas.Clear(SKColors.Transparent);
        canvas.DrawBitmap(src, new SKRect(x0, y0, x0 + wOut, y0 + hOut), new SKRect(0, 0, wOut, hOut));

        return dst;
    }

    private static SKTypeface LoadEmojiTypeface()
    {
        // The lookup order is the font file on disk, then the family name, then Skia's default
        // typeface, so a typeface is always returned.
        if (File.Exists(@"C:\Windows\Fonts\seguiemj.ttf"))
        {
            var typeface = SKTypeface.FromFile(@"C:\Windows\Fonts\seguiemj.ttf");
            if (typeface is not null)
                return typeface;
        }

        var fromName = SKTypeface.FromFamilyName("Segoe UI Emoji");
        if (fromName is not null)
            return fromName;

        return SKTypeface.Default;
    }
}
