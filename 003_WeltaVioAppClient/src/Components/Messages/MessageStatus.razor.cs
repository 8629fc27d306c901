using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Components.Messages.MessageRenderers;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Components.Messages;

/// <summary>
/// Renders the message-status badge row: Unsent, Edited, Scheduled and
/// Siri. Backend already omits the attributes that don't apply, so we
/// just do per-flag formatting. Rendered separately from the text or
/// attachment content so it shows up even on attachment-only
/// messages.
/// </summary>
public class MessageStatus : ComponentBase
{
    /// <summary>
    /// Cached in OnParametersSet so BuildRenderTree can skip the whole row without asking the
    /// renderer again on every render.
    /// </summary>
    private bool _hasStatus;

    [Parameter]
    [EditorRequired]
    public MessageDto Message { get; set; } = default!;

    /// <summary>
    /// Current time; used to render the schedule line relative to today (time today,
    /// "Tue 9:41 AM" this week, "May 17, 9:41 AM" further out). Injected by
    /// ConversationView and passed down; null falls back to the viewer's local clock.
    /// Ticks (re-renders) while a scheduled message is waiting to send.
    /// </summary>
    [Parameter]
    public DateTime? Now { get; set; }

    protected override void OnParametersSet()
    {
        _hasStatus = MessageContentRenderer.HasMessageStatus(Message);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no applicable flag nothing is emitted at all, not even an empty container div.
        if (!_hasStatus)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "message-status");
        builder.AddAttribute(2, "data-testid", "message-status");

        // The flags are nullable; null counts as false, so a missing attribute never shows a
        // badge.
        if (Message.IsUnsent ?? false)
        {
            builder.AddMarkupContent(3, "<span class=\"message-status-item message-status-unsent\">Unsent</span>");
        }

        if (Message.IsEdited ?? false)
        {
            builder.AddMarkupContent(4, "<span class=\"message-status-item message-status-edited\">Edited</span>");
        }

        if (Message.IsScheduled ?? false)
        {
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "message-status-item message-status-scheduled");
            // A scheduled message without a send time still gets a plain "Scheduled" badge rather
            // than none.
            if (Message.ScheduledSendTime is { } scheduled)
            {
                builder.AddContent(7, "Scheduled for ");
                // A null Now falls back to the local clock, so the schedule line is relative to
                // the viewer's day.
                builder.AddContent(8, DisplayTime.Absolute(scheduled, Now ?? DateTime.Now));
            }
            else
            {
                builder.AddContent(9, "Scheduled");
            }

            builder.CloseElement();
        }

        if (Message.IsSentBySiri ?? false)
        {
            builder.AddMarkupContent(10, "<span class=\"message-status-item message-status-siri\">Sent with Siri</span>");
        }

        builder.CloseElement();
    }
}
