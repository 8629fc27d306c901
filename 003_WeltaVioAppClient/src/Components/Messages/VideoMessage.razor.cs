using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Components.Messages.MessageRenderers;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Components.Messages;

/// <summary>
/// Renders each video attachment on a browser video element with native
/// controls, the attachment's thumbnail as poster and its URL as source,
/// plus an open-in-viewer button when a handler is bound.
/// </summary>
public class VideoMessage : ComponentBase
{
    private IReadOnlyList<AttachmentInfo> _videos = Array.Empty<AttachmentInfo>();

    [Parameter]
    [EditorRequired]
    public MessageDto Message { get; set; } = default!;

    [Parameter]
    public IReadOnlyList<AttachmentInfo> Attachments { get; set; } = Array.Empty<AttachmentInfo>();

    /// <summary>
    /// Fired with the attachment GUID when the user opens one of this
    /// message's videos in the viewer.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnOpenMediaViewer { get; set; }

    [Inject] private WebServiceClient WebClient { get; set; } = default!;

    protected override void OnParametersSet()
    {
        // Only video attachments are kept; other attachment kinds passed in are ignored here.
        _videos = Attachments.Where(MessageContentRenderer.IsVideo).ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // No wrapper element: with no videos this renders nothing, and each video gets its own
        // container.
        foreach (AttachmentInfo video in _videos)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "message-video");
            builder.AddAttribute(2, "data-testid", "message-video");
            builder.AddAttribute(3, "data-zoom-target", "video-message");

            builder.OpenElement(4, "video");
            builder.AddAttribute(5, "class", "video-player");
            builder.AddAttribute(6, "controls");
            // preload none keeps the browser from fetching the video until the user plays it; the
            // poster still loads.
            builder.AddAttribute(7, "preload", "none");
            // A null style leaves the attribute off, so the stylesheet's 16:9 default applies.
            builder.AddAttribute(8, "style", AspectRatioStyle(video));
            builder.AddAttribute(9, "poster", WebClient.BuildThumbnailUrl(video.AttachmentId));
            builder.AddAttribute(10, "src", WebClient.BuildAttachmentUrl(video.AttachmentId));
            builder.CloseElement();

            // The expand button only appears when a parent bound the callback, so it is never a
            // dead button.
            if (OnOpenMediaViewer.HasDelegate)
            {
                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "type", "button");
                builder.AddAttribute(13, "class", "message-video-expand");
                builder.AddAttribute(14, "aria-label", "Open in viewer");
                builder.AddAttribute(15, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenViewerAsync(video)));
                builder.AddMarkupContent(16, "&#8599;");
                builder.CloseElement();
            }

            builder.OpenComponent<MediaResizeHandle>(17);
            builder.CloseComponent();

            builder.CloseElement();
        }
    }

    /// <summary>
    /// aspect-ratio built from the recorded pixel dimensions; rotated variants win
    /// when present. Null falls through to the 16:9 stylesheet default; a forced/zero
    /// ratio could pin the element to the wrong size and crop real content. iPhone
    /// recordings are often PORTRAIT (e.g. 1080x1920), so never hardcode 16:9 here.
    /// Pixel ratio <=> display ratio (square pixels).
    /// </summary>
    // --media-basis carries the intrinsic pixel width for the flex-basis.
    private static string? AspectRatioStyle(AttachmentInfo video)
    {
        // Rotated width and height fall back independently, so one rotated value can pair with one
        // unrotated value.
        int? w = video.RotatedWidth ?? video.Width;
        int? h = video.RotatedHeight ?? video.Height;
        // A missing, zero or negative side returns null rather than a broken ratio.
        if (w is not > 0 || h is not > 0)
        {
            return null;
        }

        // Invariant culture keeps the numbers free of locale digit grouping; e.g. 1080 by 1920
        // gives "aspect-ratio: 1080 / 1920; --media-basis: 1080px;".
        return string.Create(CultureInfo.InvariantCulture,
            $"aspect-ratio: {w} / {h}; --media-basis: {w}px;");
    }

    private async Task OpenViewerAsync(AttachmentInfo video) =>
        await OnOpenMediaViewer.InvokeAsync(video.AttachmentId);
}
