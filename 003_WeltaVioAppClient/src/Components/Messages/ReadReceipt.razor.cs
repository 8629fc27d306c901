using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Components.Messages.MessageRenderers;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Components.Messages;

/// <summary>
/// iOS-style Read label below a sent message once it has been read, so you know
/// the recipient saw it. Shown when the message is sent and marked read.
/// </summary>
public class ReadReceipt : ComponentBase
{
    private bool _show;

    [Parameter]
    [EditorRequired]
    public MessageDto Message { get; set; } = default!;

    protected override void OnParametersSet()
    {
        // A read flag alone is not enough; the message must also be sent, and a null IsRead counts
        // as unread.
        _show = Message.IsSent && (Message.IsRead ?? false);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_show)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "message-read-receipt");
        builder.AddAttribute(2, "data-testid", "message-read-receipt");
        builder.AddMarkupContent(3, "<span class=\"read-receipt-label\">Read</span>");
        builder.CloseElement();
    }
}
