using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Services.Redaction;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Components.Redaction;

/// <summary>
/// A live rule-hit highlight: a status line telling how many messages the
/// selected rule's pattern matches. It lists the ids of the messages the
/// pattern hits and surfaces the first hit as <see cref="CurrentHitChanged"/>,
/// so the host can scroll that hit into view. A null <see cref="Rule"/> is
/// the idle state.
/// </summary>
public partial class RuleHitHighlight
{
    [Parameter, EditorRequired]
    public IRedactionClient Client { get; set; } = null!;

    /// <summary>Which canvas view the rule belongs to.</summary>
    [Parameter, EditorRequired]
    public string ViewId { get; set; } = string.Empty;

    /// <summary>The messages to test the rule against.</summary>
    [Parameter]
    public IReadOnlyList<RedactionMessageBody> Messages { get; set; } = Array.Empty<RedactionMessageBody>();

    /// <summary>The selected rule; null = idle.</summary>
    [Parameter] public RedactionRuleDto? Rule { get; set; }

    /// <summary>Fires the first hitting message's id so the host scrolls it into view.</summary>
    [Parameter] public EventCallback<string> CurrentHitChanged { get; set; }

    private IReadOnlyList<string> _hitMessageIds = Array.Empty<string>();
    /// <summary>
    /// Starts at -1 so the first parameter pass always loads, even with zero messages and a null
    /// rule.
    /// </summary>
    private int _loadedMessageCount = -1;
    private string? _loadedRuleId;

    /// <summary>The message ids the selected rule hits.</summary>
    public IReadOnlyList<string> HitMessageIds => _hitMessageIds;

    private string StatusText
    {
        get
        {
            if (Rule is null)
            {
                return "No rule selected.";
            }

            var count = _hitMessageIds.Count;
            return count switch
            {
                0 => "No hits for this rule.",
                1 => "1 message matches this rule.",
                _ => $"{count} messages match this rule.",
            };
        }
    }

    // Reload when the rule or the number of test messages changes, so the
    // hits are recomputed once the messages have arrived.
    protected override async Task OnParametersSetAsync()
    {
        // Compares only the rule id and message count, so replacing messages with the same number
        // of different ones keeps stale hits.
        if (_loadedRuleId != Rule?.RuleId || _loadedMessageCount != Messages.Count)
        {
            _loadedRuleId = Rule?.RuleId;
            _loadedMessageCount = Messages.Count;
            await ReloadAsync();
        }
    }

    private async Task ReloadAsync()
    {
        // A null rule or an empty message list gives no hits without a server call.
        _hitMessageIds = Rule is not null && Messages.Count > 0
            ? await Client.ListRuleHitMessagesAsync(ViewId, Rule.RuleId, Messages)
            : Array.Empty<string>();

        // Fires on every reload that finds hits, so the host scrolls to the first hit again even
        // if it is unchanged; no hits raises nothing.
        if (_hitMessageIds.Count > 0)
        {
            await CurrentHitChanged.InvokeAsync(_hitMessageIds[0]);
        }
    }
}
