/*
 * Builds an interactive poll from the message's poll data and renders it as a title plus a list of
 * options. OnParametersSet parses Message.PollData into a MessagePollModel held in _poll, and
 * BuildRenderTree reads only that field. Each option row carries a bar whose width is that
 * option's share of the total votes, its text and its raw vote count.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Components.Messages.MessageRenderers;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Components.Messages;

/// <summary>
/// Renders an interactive iOS poll: a bold title, then each option as text with its
/// vote count over a width-proportional bar.
/// </summary>
public class Poll : ComponentBase
{
    /// <summary>
    /// Seeded from a parse of null so the field holds a model before the first parameter set.
    /// </summary>
    private MessagePollModel _poll = MessagePollModel.Parse(null);

    [Parameter]
    [EditorRequired]
    public MessageDto Message { get; set; } = default!;

    /// <summary>
    /// Reparsed each time parameters arrive, so a new Message replaces the whole poll model.
    /// </summary>
    protected override void OnParametersSet() => _poll = MessagePollModel.Parse(Message.PollData);

    /// <summary>Width % for one option, relative to the total vote count.</summary>
    private int SharePercent(int votes) =>
        _poll.TotalVotes > 0 ? (int)Math.Round(100.0 * votes / _poll.TotalVotes) : 0;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing renders only when both the options and the title are empty; a title with no
        // options still renders an empty list.
        if (_poll.Options.Count == 0 && string.IsNullOrEmpty(_poll.Title))
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "message-poll");
        builder.AddAttribute(2, "data-testid", "message-poll");
        builder.AddAttribute(3, "data-zoom-target", "poll-bubble");

        if (!string.IsNullOrEmpty(_poll.Title))
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "poll-title");
            builder.AddContent(6, _poll.Title);
            builder.CloseElement();
        }

        builder.OpenElement(7, "ul");
        builder.AddAttribute(8, "class", "poll-options");
        foreach (PollOption option in _poll.Options)
        {
            builder.OpenElement(9, "li");
            builder.AddAttribute(10, "class", "poll-option");

            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "poll-option-bar");
            // Width comes from SharePercent, which rounds: with 3 votes in total, 1 vote gives 33%
            // and 2 votes give 67%; a total of 0 gives 0% for every option.
            builder.AddAttribute(13, "style", "width:" + SharePercent(option.Votes).ToString() + "%");
            builder.CloseElement();
            // Spaces between the spans keep bar, text and count apart in the markup.
            builder.AddMarkupContent(14, " ");

            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "poll-option-text");
            builder.AddContent(17, option.Text);
            builder.CloseElement();
            builder.AddMarkupContent(18, " ");

            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "poll-option-votes");
            builder.AddContent(21, option.Votes);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
