/*
 * Selects the single audio attachment a message shows, recomputing it from the attachment list
 * whenever parameters are set.
 */
using WeltaVio.App.Client.Services;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models.Dtos;
using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Messages;

public partial class AudioMessage : ComponentBase
{
    [Inject]
    private WebServiceClient WebClient { get; set; } = null!;

    [Parameter, EditorRequired]
    public MessageDto Message { get; set; } = null!;

    [Parameter]
    public IReadOnlyList<AttachmentInfo> Attachments { get; set; } = Array.Empty<AttachmentInfo>();

    private AttachmentInfo? _audio;

    protected override void OnParametersSet()
    {
        // Only the first audio match is kept; with none, or an empty list, _audio stays null.
        _audio = Attachments.FirstOrDefault(static a => MessageRenderers.MessageContentRenderer.IsAudio(a));
    }
}
