using System.Globalization;
using WeltaVio.Core.IPC.Messages.Requests;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Decides which page-imported attachments render as a link-preview thumbnail and how wide that
/// thumbnail is drawn. The link-preview payload is delivered through the ordinary attachment path
/// and is distinguishable from an ordinary attachment only here, by its extension and size. The
/// recorded dimensions alone say how the thumbnail is drawn.
/// </summary>
internal static class LinkPreviewThumbnails
{
    private const string PayloadExtension = ".pluginPayloadAttachment";
    /// <summary>
    /// Payloads under 10,000 bytes are treated as carrying no thumbnail, whatever their extension.
    /// </summary>
    private const long MinimumThumbnailBytes = 10_000;
    private const double ThumbnailMaxHeightRem = 22;

    /// <summary>
    /// Whether the attachment is a link-preview payload at least <see cref="MinimumThumbnailBytes"/>
    /// in size, large enough to carry an embedded thumbnail.
    /// </summary>
    internal static bool IsCandidate(AttachmentInfo attachment)
        => attachment.FileSize >= MinimumThumbnailBytes
            && attachment.FileName?.EndsWith(PayloadExtension, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Card-width inline style for a portrait thumbnail, sized so the 22rem height cap holds it at its
    /// natural width instead of letting it stretch to the card. Null when dimensions are unrecorded or
    /// zero, or when the thumbnail is not taller than it is wide.
    /// </summary>
    internal static string? CardWidthStyle(AttachmentInfo? thumbnail)
    {
        // This rejects null, unrecorded or zero dimensions, and square or landscape images. Only
        // portrait thumbnails get a width.
        if (thumbnail is not { Width: > 0, Height: > 0 } || thumbnail.Height <= thumbnail.Width)
        {
            return null;
        }

        // The width keeps the aspect ratio at the 22rem cap. For example, a 600x1200 thumbnail
        // gives 22 * 600 / 1200 = 11rem.
        var width = ThumbnailMaxHeightRem * thumbnail.Width.Value / thumbnail.Height.Value;
        // Invariant culture keeps a dot as the CSS decimal separator in every locale. The 0.###
        // format trims the width to at most three decimals, for example 7.333rem.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"width: min(100%, {width:0.###}rem); min-width: {width:0.###}rem;");
    }

    /// <summary>
    /// Returns <paramref name="url"/> as an absolute http(s) URL, or <c>null</c> for anything else --
    /// a javascript: or data: scheme never becomes a link. The URL comes from an external sender, so
    /// nothing but plain web is followed.
    /// </summary>
    internal static string? SafeHttpUrl(string? url)
        => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https"
            ? uri.AbsoluteUri
            : null;

    /// <summary>
    /// Whether the link is a video link, which earns the play affordance on its image. A link is a
    /// video link by the URL shapes below, or -- a link preview carrying none of those URLs -- by the
    /// preview summary containing " views", as the view count on a video post's description does.
    /// </summary>
    internal static bool IsVideoLink(string? url, string? description)
        => (!string.IsNullOrEmpty(url)
            && VideoUrlMarkers.Any(marker =>
                url!.Contains(marker, StringComparison.OrdinalIgnoreCase)))
            || (!string.IsNullOrEmpty(description)
                && description!.Contains(" views", StringComparison.OrdinalIgnoreCase));

    // The shapes of a platform's inline video link that appear in message content.
    private static readonly string[] VideoUrlMarkers =
    [
        "youtube.com/watch",
        "youtube.com/shorts",
        "youtu.be/",
        "instagram.com/reel",
        "instagram.com/tv/",
        "tiktok.com/",
        "vimeo.com/",
        "twitch.tv/",
        "facebook.com/watch"
    ];
}
