/*
 * Turns a group-event message into one centred line of text. OnParametersSet builds the event
 * model from the message and records whether its subject has visible text; BuildRenderTree then
 * switches on the event kind and picks either a sentence naming the subject or a generic fallback.
 * Every path writes some text, so the line never renders empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Components.Messages.MessageRenderers;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Components.Messages;

/// <summary>
/// iOS centered event line for a group-event message. Renders honest text from the
/// parsed subject ("Group renamed to “Team”"/"Sam joined the conversation"/
/// "Sam left the conversation"), with a generic line when the subject is missing
/// or the event kind is unknown. Honest text, never a silent drop.
/// </summary>
public class SystemEvent : ComponentBase
{
    /// <summary>
    /// Placeholder of kind Unknown with no subject, replaced on the first parameter set.
    /// </summary>
    private SystemEventModel _event = new(GroupEventKind.Unknown, null);
    private bool _hasSubject;

    [Parameter]
    [EditorRequired]
    public MessageDto Message { get; set; } = default!;

    protected override void OnParametersSet()
    {
        _event = SystemEventModel.From(Message);
        // A whitespace-only subject counts as missing, so "   " falls back to the generic
        // sentence.
        _hasSubject = !string.IsNullOrWhiteSpace(_event.Subject);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "message-system-event");
        builder.AddAttribute(2, "data-testid", "message-system-event");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "system-event-text");

        // For example, MemberAdded with subject "Sam" gives "Sam joined the conversation"; Unknown
        // and any other kind reach the default line.
        switch (_event.Kind)
        {
            case GroupEventKind.NameChange:
                if (_hasSubject)
                {
                    // Only the fixed curly quotes go in as markup; the subject goes in as text
                    // content, so it is encoded rather than parsed as markup.
                    builder.AddMarkupContent(5, "Group renamed to “");
                    builder.AddContent(6, _event.Subject);
                    builder.AddMarkupContent(7, "”");
                }
                else
                {
                    builder.AddContent(8, "The group name changed");
                }

                break;
            case GroupEventKind.MemberAdded:
                if (_hasSubject)
                {
                    builder.AddContent(9, _event.Subject);
                    builder.AddContent(10, " joined the conversation");
                }
                else
                {
                    builder.AddContent(11, "A participant joined the conversation");
                }

                break;
            case GroupEventKind.MemberRemoved:
                if (_hasSubject)
                {
                    builder.AddContent(12, _event.Subject);
                    builder.AddContent(13, " left the conversation");
                }
                else
                {
                    builder.AddContent(14, "A participant left the conversation");
                }

                break;
            default:
                builder.AddContent(15, "Conversation updated");
                break;
        }

        // Closes the text span first, then the outer div.
        builder.CloseElement();
        builder.CloseElement();
    }
}
