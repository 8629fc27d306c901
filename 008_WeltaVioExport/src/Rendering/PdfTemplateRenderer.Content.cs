/*
 * Renders the content leaves of the template tree into QuestPDF containers. These are styled text
 * blocks with per-span formatting, hyperlinks and masked redaction, plus images with an optional
 * circle crop or rounded corners. When no image bytes are present, a placeholder box is drawn
 * instead, and overlays stack a badge over a base node. Image height is derived from the pixel
 * aspect ratio whenever ImageSharp can identify the bytes. Rounded corners are made by decoding,
 * orienting and downscaling the image, clearing alpha outside each corner arc, and re-encoding to
 * PNG before QuestPDF embeds it.
 */
using System.Security.Cryptography;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using WeltaVio.Core.Rendering;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace WeltaVio.Export.Rendering;

public sealed partial class PdfTemplateRenderer
{
    /// <summary>
    /// Picks between one fluent Text call for a single plain span and a composed span list for
    /// everything else. Both paths set the block's horizontal alignment.
    /// </summary>
    private static void RenderTextBlockCore(TextBlock node, IContainer container)
    {
        // With no spans, an empty column is written and the method stops, so no text element is
        // created at all.
        if (node.Spans.Count == 0)
        {
            container.Column(_ => { });
            return;
        }

        // Only a single span with no hyperlink and no redaction takes the short path. A lone
        // linked or redacted span must go through the composed branch to get Hyperlink or masking.
        if (node.Spans.Count == 1 && string.IsNullOrEmpty(node.Spans[0].HyperlinkTarget) && !node.Spans[0].IsRedacted)
        {
            var s = node.Spans[0];
            var text = container.Text(s.Text)
                .FontFamily(s.Font.Family)
                .FontSize(s.Font.Size)
                .FontColor(ParseColor(s.Font.Color));

            // Alignment is applied before the style calls. Any alignment other than Center or
            // Right falls back to left.
            ApplyTextAlignment(text, node.Alignment);

            if (s.Bold) text.Bold();
            if (s.Italic) text.Italic();
            if (s.Strikethrough) text.Strikethrough();
            if (s.Underline) text.Underline();
        }
        else
        {
            container.Text(t =>
            {
                ApplyTextDescriptorAlignment(t, node.Alignment);
                foreach (var s in node.Spans)
                {
                    // Spans with null or empty text add nothing. A block whose spans are all empty
                    // still produces an empty text element here.
                    if (string.IsNullOrEmpty(s.Text))
                        continue;

                    TextSpanDescriptor desc;
                    // Redacted spans keep the original family and size, so the masked run occupies
                    // about the same width. Foreground and background share one dark color, so the
                    // run prints as a solid bar. Bold, italic, strikethrough and underline are not
                    // applied to redacted spans.
                    if (s.IsRedacted)
                    {
                        var dark = ParseColor("#1A1A1A");
                        desc = t.Span(MaskRedactedText(s.Text))
                            .FontFamily(s.Font.Family)
                            .FontSize(s.Font.Size)
                            .FontColor(dark)
                            .BackgroundColor(dark);
                    }
                    else
                    {
                        // A span with a target becomes a clickable Hyperlink span with the same
                        // font settings as a plain span. Style flags are then added to either
                        // kind.
                        desc = string.IsNullOrEmpty(s.HyperlinkTarget)
                            ? t.Span(s.Text)
                                .FontFamily(s.Font.Family)
                                .FontSize(s.Font.Size)
                                .FontColor(ParseColor(s.Font.Color))
                            : t.Hyperlink(s.Text, s.HyperlinkTarget)
                                .FontFamily(s.Font.Family)
                                .FontSize(s.Font.Size)
                                .FontColor(ParseColor(s.Font.Color));

                        if (s.Bold) desc.Bold();
                        if (s.Italic) desc.Italic();
                        if (s.Strikethrough) desc.Strikethrough();
                        if (s.Underline) desc.Underline();
                    }
                }
            });
        }
    }

    /// <summary>
    /// Replaces every non-whitespace character of a redacted span with a filler glyph,
    /// so the span keeps its layout but the original characters are not written to the PDF.
    /// </summary>
    private static string MaskRedactedText(string text)
    {
        // Works on a copy of the characters and keeps whitespace, so line breaks and word gaps
        // survive. For example, "ab c" becomes "XX X".
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (!char.IsWhiteSpace(chars[i]))
                chars[i] = 'X';
        }
        return new string(chars);
    }

    /// <summary>
    /// Used by the single-span path, which gets a TextBlockDescriptor back from Text(string).
    /// HAlign.Left and any unlisted value both align left.
    /// </summary>
    private static void ApplyTextAlignment(TextBlockDescriptor t, HAlign alignment)
    {
        switch (alignment)
        {
            case HAlign.Center:
                t.AlignCenter();
                break;
            case HAlign.Right:
                t.AlignRight();
                break;
            default:
                t.AlignLeft();
                break;
        }
    }

    /// <summary>
    /// Same mapping as ApplyTextAlignment, but for the TextDescriptor that the composed
    /// Text(Action) overload hands out.
    /// </summary>
    private static void ApplyTextDescriptorAlignment(TextDescriptor t, HAlign alignment)
    {
        switch (alignment)
        {
            case HAlign.Center:
                t.AlignCenter();
                break;
            case HAlign.Right:
                t.AlignRight();
                break;
            default:
                t.AlignLeft();
                break;
        }
    }

    private static void RenderImageNodeCore(ImageNode node, IContainer container)
    {
        // The hyperlink wraps everything that follows, so either the image or the placeholder
        // becomes clickable.
        if (!string.IsNullOrEmpty(node.HyperlinkTarget))
        {
            container = container.Hyperlink(node.HyperlinkTarget);
        }

        // Null or empty data skips all three image branches and goes straight to the placeholder.
        if (node.Data is { Length: > 0 })
        {
            if (node.CircleCrop)
            {
                // The node width, truncated to an integer, is passed as the crop size. When the
                // helper returns null there is no return, so control falls through to the
                // placeholder below.
                var png = ImageProcessingHelpers.CircleCropToPng(node.Data, (int)node.Width);
                if (png is not null)
                {
                    // The circle crop is fitted into the full node box with FitArea, unlike the
                    // other branches, which size height from the aspect ratio.
                    container
                        .Width(node.Width)
                        .Height(node.Height)
                        .Image(png)
                        .FitArea()
                        .UseOriginalImage();
                    return;
                }
            }
            else if (node.CornerRadius > 0f)
            {
                // A null result means the input was too large, could not be decoded, or failed
                // during processing. It falls through to the placeholder.
                var rounded = ApplyRoundedCorners(node.Data, (int)node.Width, node.CornerRadius);
                if (rounded is not null)
                {
                    // The re-encoded PNG is identified rather than the source. Its dimensions
                    // therefore reflect the auto-orientation and downscale done in
                    // ApplyRoundedCorners.
                    var roundedInfo = SixLabors.ImageSharp.Image.Identify(rounded);
                    if (roundedInfo is not null && roundedInfo.Width > 0 && roundedInfo.Height > 0)
                    {
                        var aspect = (float)roundedInfo.Width / roundedInfo.Height;
                        var fittedHeight = node.Width / aspect;
                        container
                            .Width(node.Width)
                            .Height(fittedHeight)
                            .Image(rounded)
                            .UseOriginalImage();
                    }
                    else
                    {
                        container
                            .Width(node.Width)
                            .Height(node.Height)
                            .Image(rounded)
                            .UseOriginalImage();
                    }
                    return;
                }
            }
            else
            {
                // Aspect-ratio-aware sizing: derive height from image so imagearea is not distorted.
                var info = SixLabors.ImageSharp.Image.Identify(node.Data);
                if (info is not null && info.Width > 0 && info.Height > 0)
                {
                    // Height is the node width divided by the width/height ratio. An 800×400 image
                    // in a 200 pt wide node gets aspect 2 and a height of 100 pt.
                    var aspect = (float)info.Width / info.Height;
                    var fittedHeight = node.Width / aspect;
                    container
                        .Width(node.Width)
                        .Height(fittedHeight)
                        .Image(node.Data)
                        .UseOriginalImage();
                }
                else
                {
                    // Cannot identify — fall back to node dimensions (never FitArea)
                    container
                        .Width(node.Width)
                        .Height(node.Height)
                        .Image(node.Data)
                        .UseOriginalImage();
                }
                return;
            }
        }

        // The placeholder occupies the node's declared width and height, whatever the missing
        // image's shape would have been.
        var box = container.Width(node.Width).Height(node.Height);
        // Circle-crop placeholders get no background fill, only the centered glyph and label.
        // Other images get a dark grey box.
        var placeholder = node.CircleCrop
            ? box.AlignCenter().AlignMiddle()
            : box.Background(ParseColor("#3A3A3A")).AlignCenter().AlignMiddle();

        // A Failed thumbnail shows a warning glyph with a decode message. Every other status shows
        // the cloud glyph with the not-on-device label.
        var (glyphChar, glyphLabel) = node.ThumbnailStatus == ThumbnailStatus.Failed
            ? ("⚠", "Could not decode")
            : ("☁", "Not on device");

        // Custom placeholder text replaces both the glyph and the italic label, and is drawn at 10
        // pt instead of 16 pt.
        var hasCustomText = !string.IsNullOrEmpty(node.PlaceholderText);
        placeholder.Column(col =>
        {
            col.Item().Text(hasCustomText ? node.PlaceholderText! : glyphChar)
                .FontSize(hasCustomText ? 10f : 16f)
                .FontColor(ParseColor("#8E8E93"))
                .AlignCenter();

            if (!hasCustomText)
            {
                col.Item().Text(glyphLabel)
                    .FontSize(8f)
                    .FontColor(ParseColor("#8E8E93"))
                    .AlignCenter()
                    .Italic();
            }
        });
    }

    /// <summary>
    /// Decodes <paramref name="data"/>, resizes to fit within 400×400,
    /// applies an alpha-channel rounded-rect clip, then re-encodes as PNG.
    /// Returns null when <paramref name="data"/> exceeds 20 MB
    /// or ImageSharp cannot decode it.
    /// </summary>
    private static byte[]? ApplyRoundedCorners(byte[] data, int displaySize, float cornerRadiusPt)
    {
        // Guard against oversized inputs before decoding.
        const int MaxInputBytes = 20 * 1024 * 1024; // 20 MB
        // The size check runs before any decoding, so oversized byte arrays are rejected without
        // allocating pixel buffers.
        if (data.Length > MaxInputBytes)
            return null;

        try
        {
            SixLabors.ImageSharp.Image image;
            try
            {
                // Decode failures are caught separately and return null, as does any failure later
                // in the outer try.
                image = SixLabors.ImageSharp.Image.Load(data);
            }
            catch
            {
                return null;
            }

            using (image)
            {
                // Orientation is applied first so that the width and height used for resizing and
                // the radius scale match the upright image.
                image.Mutate(ctx => ctx.AutoOrient());

                // Resize to fit within 400×400 (preserves aspect ratio).
                const int MaxSide = 400;
                // ResizeMode.Max keeps the aspect ratio inside the 400×400 bound. A 1200×800 image
                // becomes 400 wide and about 267 tall, while images already within bounds are
                // untouched.
                if (image.Width > MaxSide || image.Height > MaxSide)
                {
                    image.Mutate(ctx => ctx.Resize(new ResizeOptions
                    {
                        Size = new SixLabors.ImageSharp.Size(MaxSide, MaxSide),
                        Mode = ResizeMode.Max,
                    }));
                }

                // Converting to Rgba32 guarantees an alpha channel to write into, even for formats
                // decoded without one.
                using var rgba = image.CloneAs<SixLabors.ImageSharp.PixelFormats.Rgba32>();

                var w = rgba.Width;
                var h = rgba.Height;

                // Scale corner radius from display-point space to final pixel space
                // so it remains visually proportional regardless of downscaling.
                var scale = displaySize > 0 ? (float)w / displaySize : 1f;
                // For example, a 400 px wide result shown at displaySize 200 gives scale 2, so an
                // 8 pt radius becomes 16 px. The radius never drops below 1 px.
                var r = Math.Max(1f, cornerRadiusPt * scale);

                ApplyRoundedRectAlphaMask(rgba, r);

                using var ms = new MemoryStream();
                // RgbWithAlpha keeps the cleared corner pixels transparent in the PNG handed to
                // QuestPDF.
                rgba.SaveAsPng(ms, new SixLabors.ImageSharp.Formats.Png.PngEncoder
                {
                    ColorType = SixLabors.ImageSharp.Formats.Png.PngColorType.RgbWithAlpha,
                });
                return ms.ToArray();
            }
        }
        catch
        {
            // Any exception during orientation, resize, masking or encoding yields null, so the
            // caller shows the placeholder.
            return null;
        }
    }

    /// <summary>
    /// Zeroes the alpha channel for every pixel that falls outside the
    /// rounded-rectangle defined by corner radius <paramref name="r"/>.
    /// </summary>
    private static void ApplyRoundedRectAlphaMask(
        SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> img,
        float r)
    {
        var w = img.Width;
        var h = img.Height;
        // The radius is capped at half the shorter side, so opposite corners cannot overlap. A
        // 10×6 image with r = 5 uses rr = 3.
        var rr = Math.Min(r, Math.Min(w, h) / 2f);
        var rSq = rr * rr;

        // Each tuple holds a corner arc's center and the square of ceil(rr) pixels that the corner
        // can affect. Pixels outside these four squares are never examined.
        var corners = new[]
        {
            (cx: rr,     cy: rr,     xMin: 0,          yMin: 0,          xMax: (int)Math.Ceiling(rr), yMax: (int)Math.Ceiling(rr)),
            (cx: w - rr, cy: rr,     xMin: w - (int)Math.Ceiling(rr), yMin: 0, xMax: w,             yMax: (int)Math.Ceiling(rr)),
            (cx: rr,     cy: h - rr, xMin: 0, yMin: h - (int)Math.Ceiling(rr), xMax: (int)Math.Ceiling(rr), yMax: h),
            (cx: w - rr, cy: h - rr, xMin: w - (int)Math.Ceiling(rr), yMin: h - (int)Math.Ceiling(rr), xMax: w, yMax: h),
        };

        foreach (var (cx, cy, xMin, yMin, xMax, yMax) in corners)
        {
            for (var py = yMin; py < yMax; py++)
            for (var px = xMin; px < xMax; px++)
            {
                // Distances are measured from each pixel's center. With rr = 4, pixel (0,0) sits
                // at 3.5, 3.5 from the center, and 24.5 > 16, so it is cleared. Pixel (3,3) is
                // inside and kept.
                var dx = px + 0.5f - cx;
                var dy = py + 0.5f - cy;
                if (dx * dx + dy * dy > rSq)
                    img[px, py] = new SixLabors.ImageSharp.PixelFormats.Rgba32(0, 0, 0, 0);
            }
        }
    }

    /// <summary>
    /// Draws the badge above the base node. Both are dispatched through RenderNode, so any node
    /// type can serve as either one.
    /// </summary>
    private void RenderOverlayCore(Overlay node, IContainer container)
    {
        container.Layers(layers =>
        {
            // The base is the primary layer, so it alone determines the overlay's size. The badge
            // layer is positioned within that area.
            layers.PrimaryLayer().Element(c => RenderNode(node.Base, c));

            var overlayLayer = layers.Layer();
            // Any position other than the three corners listed, including unlisted enum values,
            // centers the badge.
            IContainer positioned = node.Position switch
            {
                OverlayPosition.TopRight => overlayLayer.AlignRight().AlignTop(),
                OverlayPosition.BottomLeft => overlayLayer.AlignLeft().AlignBottom(),
                OverlayPosition.BottomRight => overlayLayer.AlignRight().AlignBottom(),
                _ => overlayLayer.AlignCenter().AlignMiddle(),
            };

            positioned.Element(c => RenderNode(node.Badge, c));
        });
    }

}
