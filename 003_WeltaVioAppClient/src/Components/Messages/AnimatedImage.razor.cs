using WeltaVio.App.Client.Components.Messages.MessageRenderers;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models.Dtos;
using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Messages;

/// <summary>
/// Renders a message's animated GIFs inline.
/// </summary>
public partial class AnimatedImage : ComponentBase
{
    [Inject]
    private WebServiceClient WebClient { get; set; } = null!;

    /// <summary>The message whose animated GIF attachments to render.</summary>
    [Parameter, EditorRequired]
    public MessageDto Message { get; set; } = null!;

    /// <summary>Every decoded attachment for the message, in order.</summary>
    [Parameter]
    public IReadOnlyList<AttachmentInfo> Attachments { get; set; } = Array.Empty<AttachmentInfo>();

    /// <summary>
    /// Raised with the attachment id when the user clicks a GIF.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnOpenMediaViewer { get; set; }

    private IReadOnlyList<AttachmentInfo> _gifs = Array.Empty<AttachmentInfo>();

    protected override void OnParametersSet()
    {
        // Recomputed on every parameter set; only attachments that IsAnimatedImage accepts are
        // kept, in their original order.
        _gifs = Attachments.Where(MessageContentRenderer.IsAnimatedImage).ToList();
    }

    private async Task OpenViewerAsync(AttachmentInfo gif)
    {
        await OnOpenMediaViewer.InvokeAsync(gif.AttachmentId);
    }

    /// <summary>The decoded width as an HTML dimension, or null when the engine omitted it.</summary>
    private static string? Dimension(int? px) => px is > 0 ? px.Value.ToString() : null;

    /// <summary>
    /// Per-bubble flex basis derived from the GIF's decoded width, or null when the
    /// width is missing.
    /// </summary>
    /// <example>
    /// A GIF decoded at 400x200 returns <c>--media-basis: 400px;</c>.
    /// </example>
    private static string? BasisStyle(AttachmentInfo gif)
    {
        // Missing or non-positive widths produce no style, leaving the bubble's default flex basis
        // in place.
        if (gif.Width is not > 0)
        {
            return null;
        }

        // Invariant culture keeps the number free of locale separators, so a width of 1200 becomes
        // "--media-basis: 1200px;" rather than "1,200px".
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"--media-basis: {gif.Width}px;");
    }
}
