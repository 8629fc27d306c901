/*
 * Renders a message's auto-replay Live Photo clips as inline video. OnParametersSet filters the
 * Attachments parameter with MessageContentRenderer.IsAutoReplayLivePhoto and stores the result.
 * BuildRenderTree then emits, for each clip, a muted video, a variation badge, an optional viewer
 * button and a MediaResizeHandle. The button appears only when a parent has bound
 * OnOpenMediaViewer, and clicking it passes that clip's attachment id back through the callback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Components.Messages.MessageRenderers;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models.Dtos;
using WeltaVio.Core.Enums;

namespace WeltaVio.App.Client.Components.Messages;

/// <summary>
/// A message's auto-replay Live Photo clips, played muted inline, each with its variation badge,
/// an optional button to open the viewer, and the media resize handle.
/// </summary>
public class LivePhoto : ComponentBase
{
    [Inject] private WebServiceClient WebClient { get; set; } = null!;

    [Parameter] [EditorRequired] public MessageDto Message { get; set; } = null!;

    [Parameter] public IReadOnlyList<AttachmentInfo> Attachments { get; set; } = [];

    /// <summary>
    /// Opens an auto-replay clip in the media viewer by attachment id.
    /// </summary>
    [Parameter] public EventCallback<string> OnOpenMediaViewer { get; set; }

    /// <summary>
    /// Holds the filtered clips and is recomputed on every parameter set, so the render loop never
    /// filters attachments itself.
    /// </summary>
    private IReadOnlyList<AttachmentInfo> _clips = [];

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Sequence numbers repeat for each clip in the loop. Blazor matches elements by position
        // here, since no key is set.
        foreach (var clip in _clips)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "message-live-photo");
            __builder.AddAttribute(2, "data-testid", "message-live-photo");

            __builder.OpenElement(3, "video");
            __builder.AddAttribute(4, "class", "live-photo-player");
            __builder.AddAttribute(5, "muted");
            __builder.AddAttribute(6, "playsinline");
            // Blazor leaves out a boolean attribute whose value is false, so a clip that does not
            // auto-play gets neither loop nor autoplay.
            __builder.AddAttribute(7, "loop", AutoPlays(clip));
            __builder.AddAttribute(8, "autoplay", AutoPlays(clip));
            __builder.AddAttribute(9, "preload", "metadata");
            // The thumbnail is shown as the poster until the video's data loads, and preload stays
            // at metadata.
            __builder.AddAttribute(10, "poster", WebClient.BuildThumbnailUrl(clip.AttachmentId));
            __builder.AddAttribute(11, "src", WebClient.BuildAttachmentUrl(clip.AttachmentId));
            __builder.CloseElement();
            __builder.AddMarkupContent(12, "\r\n        ");

            __builder.OpenElement(13, "span");
            __builder.AddAttribute(14, "class", "live-photo-badge");
            __builder.AddContent(15, VariationLabel(clip));
            __builder.CloseElement();

            // Without a bound callback no button is rendered, so there is never a control that
            // would do nothing.
            if (OnOpenMediaViewer.HasDelegate)
            {
                __builder.OpenElement(16, "button");
                __builder.AddAttribute(17, "type", "button");
                __builder.AddAttribute(18, "class", "live-photo-expand");
                __builder.AddAttribute(19, "aria-label", "Open in viewer");
                __builder.AddAttribute(20, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenViewerAsync(clip)));
                __builder.AddMarkupContent(21, "\r\n                &#8599;\r\n            ");
                __builder.CloseElement();
            }

            __builder.OpenComponent<MediaResizeHandle>(22);
            __builder.CloseComponent();

            __builder.CloseElement();
        }
    }

    protected override void OnParametersSet()
    {
        _clips = Attachments.Where(MessageContentRenderer.IsAutoReplayLivePhoto).ToList();
    }

    private async Task OpenViewerAsync(AttachmentInfo clip)
    {
        await OnOpenMediaViewer.InvokeAsync(clip.AttachmentId);
    }

    /// <summary>
    /// Auto-play needs both flags. A clip that passes the auto-replay filter but lacks HasVitality
    /// shows a still poster.
    /// </summary>
    private static bool AutoPlays(AttachmentInfo clip) => clip.IsLivePhotoAuto && clip.HasVitality;

    /// <summary>
    /// The stored variation number is cast to the enum. Any value other than Loop or Bounce,
    /// including values outside the enum, gets the badge "LIVE".
    /// </summary>
    private static string VariationLabel(AttachmentInfo clip) =>
        (LivePhotoVariation)clip.LivePhotoVariation switch
        {
            LivePhotoVariation.Loop => "Loop",
            LivePhotoVariation.Bounce => "Bounce",
            _ => "LIVE",
        };
}
