/*
 * Prepares a balloon plugin message for display: a label from its bundle id and, for handwriting
 * bundles only, the first available image attachment as the drawing. Both are recomputed when
 * parameters are set.
 */
using WeltaVio.App.Client.Services;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models.Dtos;
using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Messages;

public partial class BalloonPlugin : ComponentBase
{
    // Handwritten messages are balloon plugin messages whose decoded attachment is the
    // drawing itself.
    private static readonly string[] HandwritingBundleIds =
    {
        "com.apple.DigitalTouchBalloonProvider",
        "com.apple.Handwriting.HandwritingProvider",
    };

    [Inject]
    private WebServiceClient WebClient { get; set; } = null!;

    [Parameter, EditorRequired]
    public MessageDto Message { get; set; } = null!;

    [Parameter]
    public IReadOnlyList<AttachmentInfo> Attachments { get; set; } = Array.Empty<AttachmentInfo>();

    private AttachmentInfo? _handwriting;

    protected override void OnParametersSet()
    {
        _handwriting = IsHandwriting
            ? Attachments.FirstOrDefault(static a =>
                a.IsAvailable && a.MimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true)
            : null;
    }

    /// <summary>
    /// The bundle match is exact and case-sensitive; a null bundle id is never handwriting.
    /// </summary>
    private bool IsHandwriting =>
        Message.BalloonBundleId is string bundle && HandwritingBundleIds.Contains(bundle, StringComparer.Ordinal);

    private string Label => !string.IsNullOrEmpty(Message.BalloonBundleId)
        ? Message.BalloonBundleId
        : "Interactive message";
}
