using System;
using System.Collections.Generic;
using System.Linq;
using WeltaVio.Core.Enrichment;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// Builds contact cards, attachment media with locators, and link preview cards
/// from the message render context.
/// </summary>
internal static class InlineMediaBuilder
{
    /// <summary>Contact card fixed width in logical px.</summary>
    private const float ContactCardWidth = 280f;

    // Muted meta caption color.
    private const string ContactCardBorderColor = "#8E8E93";

    /// <summary>Bounds for the thumbnail band's derived height.</summary>
    internal const float MinLinkPreviewThumbnailHeight = 110f;
    internal const float MaxLinkPreviewThumbnailHeight = 220f;

    /// <summary>Description trim cap.</summary>
    internal const int LinkPreviewDescriptionMaxLength = 160;

    // ── Contact cards ──────────────────────────────────────────────

    /// <summary>
    /// Builds one ContactCardNode per card, stamping each with an anchor derived from
    /// the message id at this message's card index.
    /// </summary>
    public static List<ITemplateNode> BuildContactCards(MessageRenderContext ctx)
    {
        var fontSizeScale = ctx.FontSizeScale;
        var nameFont = new FontSpec("Segoe UI", 14f * fontSizeScale, "#FFFFFF");
        var metaFont = new FontSpec("Segoe UI", 11f * fontSizeScale, "#FFFFFF");

        var nodes = new List<ITemplateNode>(ctx.ContactCards.Count);
        // The index counts cards within this message only; the anchor combines it with the message
        // id to stay unique across the document.
        for (int cardIndex = 0; cardIndex < ctx.ContactCards.Count; cardIndex++)
        {
            var c = ctx.ContactCards[cardIndex];
            var anchorId = ContactDetailAnchor.Build(ctx.MessageId, cardIndex);
            nodes.Add(new ContactCardNode(
                c.FullName, c.StructuredName,
                c.Phones.Select(p => new ContactCardEntry(p.Number, p.Label)).ToList(),
                c.Emails.Select(e => new ContactCardEntry(e.Address, e.Label)).ToList(),
                c.PhotoData, c.FallbackFileName,
                nameFont, metaFont, ContactCardBorderColor, RenderConstants.GetBubbleColor(ctx), ContactCardWidth,
                anchorId,
                c.Organization, c.PostalAddress));
        }
        return nodes;
    }

    // ── Attachment media ───────────────────────────────────────────

    /// <summary>
    /// Builds inline media from <see cref="MessageRenderContext.AttachmentMedia"/>,
    /// adding an italic locator line below each item that has one.
    /// </summary>
    public static List<ITemplateNode> BuildInlineMedia(MessageRenderContext ctx)
    {
        var nodes = new List<ITemplateNode>();

        foreach (var m in ctx.AttachmentMedia)
        {
            var media = BuildSingleMedia(m, ctx);
            // Items without a locator are added bare, not wrapped in a stack.
            if (!string.IsNullOrEmpty(m.Locator))
            {
                media = new VStack(new ITemplateNode[]
                {
                    media,
                    new TextBlock(new[] { new StyledSpan(m.Locator, MetaFont(ctx, ContactCardBorderColor), Italic: true) }, HAlign.Start),
                }, new Spacing(2f));
            }
            nodes.Add(media);
        }

        return nodes;
    }

    private static ITemplateNode BuildSingleMedia(MediaAttachmentContext m, MessageRenderContext ctx)
    {
        // Availability is checked before suppression, so an unavailable attachment always shows
        // the failure label even when its thumbnail is suppressed.
        if (!m.IsAvailable)
            return BuildUnavailableMedia(m, ctx);

        // Thumbnail suppressed: show the file name card instead of the media box.
        if (m.ThumbnailSuppressed)
            return BuildFileNameCard(m, ctx, FormatNotShownLabel(m));

        return BuildAvailableMedia(m, ctx);
    }

    /// <summary>
    /// Unavailable attachment: when a stored thumbnail can be loaded it is shown with
    /// the failure label below it; otherwise a file name card carries the failure label.
    /// </summary>
    private static ITemplateNode BuildUnavailableMedia(MediaAttachmentContext m, MessageRenderContext ctx)
    {
        var metaFont = MetaFont(ctx, "#FFFFFF");
        // Non-positive display sizes fall back to a 200 by 150 box.
        var boxWidth = m.DisplayWidth > 0 ? m.DisplayWidth : 200f;
        var boxHeight = m.DisplayHeight > 0 ? m.DisplayHeight : 150f;

        var failureLabel = FormatUnavailableLabel(m);
        // A stored thumbnail is only looked up when the status is Unavailable; otherwise the file
        // name card is used.
        var rehostedBytes = m.ThumbnailStatus == ThumbnailStatus.Unavailable
            ? ThumbnailBlobStore.Load(m.ThumbnailFilePath)
            : null;
        if (rehostedBytes is not null)
        {
            ITemplateNode snapshotPreview = new ImageNode(
                rehostedBytes,
                boxWidth,
                boxHeight,
                null,
                ImageScaling.FitArea,
                false,
                null,
                18f);
            return new VStack(new ITemplateNode[]
            {
                snapshotPreview,
                new TextBlock(new[] { new StyledSpan(failureLabel, metaFont) }, HAlign.Start),
            }, new Spacing(4f));
        }

        return BuildFileNameCard(m, ctx, failureLabel);
    }

    private static ITemplateNode BuildFileNameCard(MediaAttachmentContext m, MessageRenderContext ctx, string detailLabel)
    {
        var fontSizeScale = ctx.FontSizeScale;
        var mediaLabel = m.IsVideo ? "🎥" : "📎";
        var fileName = !string.IsNullOrEmpty(m.FileName) ? m.FileName! : "Attachment";

        return new Box(
            new VStack(new ITemplateNode[]
            {
                new TextBlock(new[] { new StyledSpan(mediaLabel + "\u2009" + fileName, new FontSpec("Segoe UI", 14f * fontSizeScale, "#FFFFFF"), Bold: true) }, HAlign.Start),
                new TextBlock(new[] { new StyledSpan(detailLabel, MetaFont(ctx, "#FFFFFF")) }, HAlign.Start),
            }, new Spacing(4f)),
            new Edges(6f * fontSizeScale, 10f * fontSizeScale, 6f * fontSizeScale, 10f * fontSizeScale),
            RenderConstants.GetBubbleColor(ctx), CornerRadius: 18f);
    }

    /// <summary>Available attachment: image thumbnail, optional video buttons/labels.</summary>
    private static ITemplateNode BuildAvailableMedia(MediaAttachmentContext m, MessageRenderContext ctx)
    {
        var boxWidth = m.DisplayWidth > 0 ? m.DisplayWidth : 200f;
        var boxHeight = m.DisplayHeight > 0 ? m.DisplayHeight : 150f;
        var thumbnailBytes = ThumbnailBlobStore.Load(m.ThumbnailFilePath);

        // Auto-replay media is checked before the video flag, so auto-replay videos get no play
        // button or still-frame caption.
        if (m.IsAutoReplay)
        {
            return new ImageNode(
                thumbnailBytes,
                boxWidth,
                boxHeight,
                m.IsGif ? "GIF" : "Video",
                ImageScaling.FitArea,
                false,
                m.HyperlinkTarget,
                18f,
                ThumbnailStatus: m.ThumbnailStatus);
        }

        if (m.IsVideo)
        {
            var videoPreview = new ImageNode(
                thumbnailBytes,
                boxWidth,
                boxHeight,
                "Video",
                ImageScaling.FitArea,
                false,
                m.HyperlinkTarget,
                18f,
                ThumbnailStatus: m.ThumbnailStatus);

            // With a link target the centered play button links to the video; without one a corner
            // badge shows only the kind and duration.
            ITemplateNode media = m.HyperlinkTarget is not null
                ? new Overlay(videoPreview, new ImageNode(null, 48f, 48f, "▶", ImageScaling.FitArea, false, m.HyperlinkTarget), OverlayPosition.Center)
                : new Overlay(videoPreview, BuildCornerVideoBadge(m, ctx), OverlayPosition.BottomLeft);

            return new VStack(new ITemplateNode[]
            {
                media,
                new TextBlock(new[] { new StyledSpan(FormatVideoStillLabel(m), MetaFont(ctx, ContactCardBorderColor)) }, HAlign.Start),
            }, new Spacing(4f));
        }

        // Image.
        return new ImageNode(thumbnailBytes, boxWidth, boxHeight, null, ImageScaling.FitArea, false, m.HyperlinkTarget, 18f, ThumbnailStatus: m.ThumbnailStatus);
    }

    private static ITemplateNode BuildCornerVideoBadge(MediaAttachmentContext m, MessageRenderContext ctx)
    {
        return new Box(
            new TextBlock(new[] { new StyledSpan(JoinParts("VIDEO", m.FormattedDuration), MetaFont(ctx, "#FFFFFF")) }, HAlign.Start),
            new Edges(3f, 6f, 3f, 6f),
            "#000000",
            CornerRadius: 4f);
    }

    private static FontSpec MetaFont(MessageRenderContext ctx, string color) =>
        new FontSpec("Segoe UI", 11f * ctx.FontSizeScale, color);

    private static string FormatUnavailableLabel(MediaAttachmentContext m)
    {
        if (!m.IsVideo)
            return JoinParts("Image not recovered from backup", m.FileName, FormatSize(m));

        return JoinParts("Video not recovered from backup", m.FileName, FormatSize(m));
    }

    private static string FormatNotShownLabel(MediaAttachmentContext m)
        => JoinParts(m.IsVideo ? "Video" : "Image", FormatSize(m));

    private static string FormatVideoStillLabel(MediaAttachmentContext m)
    {
        if (m.HyperlinkTarget is null)
            return JoinParts("Still frame from video", m.FileName, FormatSize(m), "video file not included in this export");

        return JoinParts("Still frame from video", m.FileName, m.FormattedDuration, "full video in the media folder");
    }

    private static string JoinParts(params string?[] parts)
    {
        // Null and empty parts are dropped, so missing sizes or names leave no stray separators.
        return string.Join(" · ", parts.Where(p => !string.IsNullOrEmpty(p)).Select(p => p!));
    }

    private static string? FormatSize(MediaAttachmentContext m)
    {
        // Uses binary units: 1,572,864 bytes gives "1.5 MB", 2,048 gives "2 KB"; zero or negative
        // sizes give null and are omitted from labels.
        return m.FileSize switch
        {
            >= 1024 * 1024 => $"{m.FileSize / (1024.0 * 1024.0):F1} MB",
            >= 1024 => $"{m.FileSize / 1024.0:F0} KB",
            > 0 => $"{m.FileSize} B",
            _ => null,
        };
    }

    // ── Link preview card ──────────────────────────────────────────

    /// <summary>
    /// Band height for a thumbnail, derived from its pixel aspect ratio and clamped
    /// to the min/max band heights. Only the image header is identified; unreadable
    /// bytes fall back to 160.
    /// </summary>
    internal static float ThumbnailBandHeight(byte[] thumbnailBytes, float cardWidth)
    {
        try
        {
            var info = SixLabors.ImageSharp.Image.Identify(thumbnailBytes);
            if (info is not null && info.Width > 0 && info.Height > 0)
                return System.Math.Clamp(cardWidth * info.Height / info.Width,
                    MinLinkPreviewThumbnailHeight, MaxLinkPreviewThumbnailHeight);
        }
        catch
        {
            // Unprobeable bytes keep the flat middle of the clamp range.
        }
        return 160f;
    }

    /// <summary>
    /// Trim-only sanitation for the description: newlines collapsed to
    /// spaces, whitespace trimmed, capped at <see cref="LinkPreviewDescriptionMaxLength"/>
    /// with an ellipsis.
    /// </summary>
    internal static string? TrimDescription(string? description)
    {
        var cleaned = description?.Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (string.IsNullOrEmpty(cleaned)) return null;
        // Cuts at 160 characters, trims trailing spaces from the cut and appends a single ellipsis
        // character, so output can be up to 161 characters.
        return cleaned.Length > LinkPreviewDescriptionMaxLength
            ? cleaned[..LinkPreviewDescriptionMaxLength].TrimEnd() + "…"
            : cleaned;
    }

    /// <summary>
    /// Glyph + tint pair for the placeholder band: known share providers (iCloud)
    /// get their own identity.
    /// </summary>
    private static (string? glyph, string? hexTint) ResolvePlaceholderTheme(string url)
    {
        try
        {
            var host = new Uri(url).Host.ToLowerInvariant();
            // Matches iCloud hosts and any subdomain; other hosts get no glyph.
            if (host == "share.icloud.com" || host == "icloud.com" || host.EndsWith(".icloud.com"))
                return ("☁", "#3C90E6");
        }
        catch
        {
            // Unparseable URL falls through to no glyph.
        }
        return (null, null);
    }

    /// <summary>
    /// Builds the link preview card: a thumbnail band at the top (real thumbnail,
    /// provider glyph placeholder, or loading band), then title, site name and
    /// trimmed description.
    /// </summary>
    public static ITemplateNode BuildLinkPreviewCard(LinkPreviewContext lp)
    {
        var title = lp.Title ?? lp.Url;
        var siteName = lp.SiteName ?? ExtractDomain(lp.Url);
        // The stored thumbnail is only read when the status is Unavailable; other statuses leave
        // bytes null and use the placeholder or loading band.
        var thumbnailBytes = lp.ThumbnailStatus == ThumbnailStatus.Unavailable
            ? ThumbnailBlobStore.Load(lp.ThumbnailFilePath)
            : null;
        var hasRealThumbnail = thumbnailBytes is { Length: > 0 };

        var (placeholderGlyph, placeholderHexTint) = ResolvePlaceholderTheme(lp.Url);

        // A real thumbnail takes precedence over the provider glyph, and either suppresses the
        // download pill.
        var useGlyphPlaceholder = !hasRealThumbnail && placeholderGlyph is not null;
        var showDownloadPill = lp.IsLoading && !hasRealThumbnail && !useGlyphPlaceholder;
        // The thumbnail band's height is derived from the image's own pixel aspect.
        var thumbnailBandHeight = hasRealThumbnail
            ? ThumbnailBandHeight(thumbnailBytes!, MaxLinkPreviewThumbnailHeight)
            : showDownloadPill || useGlyphPlaceholder ? 160f : 0f;

        return new LinkPreviewCard(
            thumbnailBytes,
            title,
            siteName,
            new FontSpec("Segoe UI", 13f, "#FFFFFF"),
            new FontSpec("Segoe UI", 11f, ContactCardBorderColor),
            MaxLinkPreviewThumbnailHeight,
            thumbnailBandHeight,
            52f,
            "#1C1C1E",
            lp.Url,
            useGlyphPlaceholder ? placeholderGlyph : null,
            useGlyphPlaceholder ? placeholderHexTint : null,
            TrimDescription(lp.Description));
    }

    /// <summary>
    /// An unparseable URL is shown as is in place of a site name.
    /// </summary>
    private static string ExtractDomain(string url)
    {
        try
        {
            var uri = new Uri(url);
            return uri.Host;
        }
        catch
        {
            return url;
        }
    }
}
