/*
 * Turns a tapback reaction key into PNG bytes, cached per key and pixel height. Rasterize rejects
 * bad input and non-standard keys. RenderToPng then sends three keys to emoji glyphs drawn by
 * EmojiPngRasterizer and three to bold text labels. Text labels are drawn with SkiaSharp on a
 * transparent canvas, trimmed to their visible pixels and encoded as PNG, using one typeface
 * resolved lazily and shared by all text renders.
 */
using WeltaVio.Core.Models.Enums;
using SkiaSharp;
using System.Collections.Concurrent;

namespace WeltaVio.Core.Rendering;

public static class TapbackLabelRasterizer
{
    /// <summary>
    /// Text labels are drawn at this multiple of the requested height: a height of 20 gives an 80
    /// px source height.
    /// </summary>
    private const float Oversample = 4f;
    private const int CropMarginPx = 3;
    /// <summary>
    /// Keyed by (key, height) and never evicted, so callers asking for the same pair share one byte
    /// array. GetOrAdd may run the factory twice under contention, but only one result is stored.
    /// </summary>
    private static readonly ConcurrentDictionary<(string, int), byte[]> Cache = new();
    private static readonly Lazy<SKTypeface> SansBoldTypeface = new(LoadSansBoldTypeface);

    public static bool IsStandardTapback(string key) => key is "love" or "like" or "dislike"
        or "laugh" or "emphasize" or "question";

    public static byte[] Rasterize(string key, int heightPx)
    {
        if (string.IsNullOrEmpty(key) || heightPx <= 0) return null!;
        if (!IsStandardTapback(key)) return null!;
        return Cache.GetOrAdd((key, heightPx), k => RenderToPng(k.Item1, k.Item2));
    }

    private static byte[] RenderToPng(string key, int heightPx)
    {
        // Only the text labels use the oversampled height; emoji glyphs are requested at heightPx
        // itself.
        int sourceHeightPx = (int)Math.Round(heightPx * Oversample);

        return key switch
        {
            "love" => RenderEmojiAt(key, "❤\uFE0F", heightPx),
            "like" => RenderEmojiAt(key, "👍", heightPx),
            "dislike" => RenderEmojiAt(key, "👎", heightPx),
            "laugh" => RenderTextLabel("HA HA", sourceHeightPx),
            "emphasize" => RenderTextLabel("!!", sourceHeightPx),
            "question" => RenderTextLabel("?", sourceHeightPx),
            _ => Array.Empty<byte>()
        };
    }

    private static byte[] RenderEmojiAt(string _key, string glyph, int heightPx)
    {
        byte[] png = EmojiPngRasterizer.Rasterize(glyph, heightPx);
        // A null or empty emoji result becomes an empty array, which is then cached like any other
        // result.
        return png is { Length: > 0 } ? png : Array.Empty<byte>();
    }

    private static byte[] RenderTextLabel(string text, int sourceHeightPx)
    {
        var typeface = SansBoldTypeface.Value;

        // Example: a source height of 80 gives a 56 pt font and a canvas 79 px tall (ceil of 56 ×
        // 1.4), wider than the text by 28 px. The text starts 14 px in with its baseline at y =
        // 56, leaving slack that cropping removes.
        float fontSize = sourceHeightPx * 0.7f;
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(28, 28, 30)
        };

        using var font = new SKFont(typeface, fontSize, 1f, 0f)
        {
            Edging = SKFontEdging.SubpixelAntialias,
            Subpixel = true
        };

        float measured = font.MeasureText(text, paint);
        int canvasWidth = (int)Math.Ceiling(measured + fontSize * 0.5f);
        int canvasHeight = (int)Math.Ceiling(fontSize * 1.4f);

        using var bitmap = new SKBitmap(new SKImageInfo(canvasWidth, canvasHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.DrawText(text, fontSize * 0.25f, fontSize * 1.0f, font, paint);
            canvas.Flush();
        }

        using SKBitmap cropped = CropToAlphaBounds(bitmap);
        using var outImage = SKImage.FromBitmap(cropped);
        using var data = outImage.Encode(SKEncodedImageFormat.Png, quality: 100);
        return data.ToArray();
    }

    private static SKBitmap CropToAlphaBounds(SKBitmap src)
    {
        int w = src.Width;
        int h = src.Height;
        // Bounds start inverted so the first pixel above the alpha threshold sets all four; maxX
        // left at -1 means nothing was found.
        int minX = w, minY = h, maxX = -1, maxY = -1;

        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (src.GetPixel(x, y).Alpha >= 8) // rough threshold
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }

        // A fully transparent canvas comes back as a full-size copy, so the caller can dispose the
        // result separately from src.
        if (maxX < 0)
        {
            var emptyBmp = new SKBitmap(src.Info);
            src.CopyTo(emptyBmp);
            return emptyBmp;
        }

        int marginPx = CropMarginPx;
        // Example: a 100 px canvas with ink from x = 10 to 49 gives cropX = 7 and cropW = min(93,
        // 46) = 46; at a canvas edge the margin shrinks to what exists.
        int cropX = Math.Max(0, minX - marginPx);
        int cropY = Math.Max(0, minY - marginPx);
        int cropW = Math.Min(w - cropX, maxX - minX + 1 + 2 * marginPx);
        int cropH = Math.Min(h - cropY, maxY - minY + 1 + 2 * marginPx);

        var dst = new SKBitmap(new SKImageInfo(cropW, cropH, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(dst);
        canvas.Clear(SKColors.Transparent);
        var srcRect = new SKRect(cropX, cropY, cropX + cropW, cropY + cropH);
        var dstRect = new SKRect(0, 0, cropW, cropH);
        canvas.DrawBitmap(src, srcRect, dstRect);
        return dst;
    }

    /// <summary>
    /// Runs once through the Lazy field: tries a black-weight family, then a bold one, then the
    /// SkiaSharp default typeface.
    /// </summary>
    private static SKTypeface LoadSansBoldTypeface()
    {
        // Prefer Segoe UI Black for authenticity.
        var black = SKTypeface.FromFamilyName("Segoe UI Black", SKFontStyleWeight.Black,
            SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
        if (black is not null) return black;

        var bold = SKTypeface.FromFamilyName("Segoe UI", SKFontStyleWeight.Bold,
            SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
        if (bold is not null) return bold;

        return SKTypeface.Default;
    }
}
