using Microsoft.AspNetCore.Components;
using WeltaVio.App.Client.Services.Redaction;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Components.Redaction;

/// <summary>
/// The per-view rule editor. An inline form adds a rule
/// (pattern + whole-word + ignore-case knobs); each row carries a live enable
/// toggle, a hit count against the messages passed in, and a
/// <see cref="Dialogs.RemoveRuleConfirmation"/> gated delete.
/// </summary>
public partial class RuleEditor
{
    [Parameter, EditorRequired]
    public IRedactionClient Client { get; set; } = null!;

    /// <summary>Which canvas view's rules this editor edits.</summary>
    [Parameter, EditorRequired]
    public string ViewId { get; set; } = string.Empty;

    /// <summary>The messages hits are counted against.</summary>
    [Parameter]
    public IReadOnlyList<RedactionMessageBody> Messages { get; set; } = Array.Empty<RedactionMessageBody>();

    /// <summary>
    /// Replaced wholesale by every reload; the markup renders "No rules in this view." while this
    /// is empty.
    /// </summary>
    private IReadOnlyList<RedactionRuleDto> _rules = Array.Empty<RedactionRuleDto>();
    /// <summary>
    /// Rules missing from this map render without a hit count, which is the case whenever no
    /// messages were passed in.
    /// </summary>
    private IReadOnlyDictionary<string, int> _hitsByRuleId = new Dictionary<string, int>();

    private string _pattern = string.Empty;
    private bool _wholeWord;
    /// <summary>
    /// New rules default to ignoring case; only a new pattern is cleared after an add, so both
    /// knobs carry over to the next rule.
    /// </summary>
    private bool _caseInsensitive = true;

    /// <summary>The rule awaiting delete confirmation; null = no dialog open.</summary>
    private RedactionRuleDto? _pendingDelete;

    private string? _loadedViewId;
    private IReadOnlyList<RedactionMessageBody>? _countedMessages;

    private bool CanAdd => !string.IsNullOrWhiteSpace(_pattern);

    protected override async Task OnParametersSetAsync()
    {
        // Reloads when the view changes; a new Messages list alone only recounts the hits.
        if (_loadedViewId != ViewId)
        {
            _loadedViewId = ViewId;
            _countedMessages = Messages;
            await ReloadAsync();
        }
        else if (!ReferenceEquals(_countedMessages, Messages))
        {
            _countedMessages = Messages;
            await RecountAsync();
        }
    }

    private async Task ReloadAsync()
    {
        _rules = await Client.ListRulesAsync(ViewId);
        await RecountAsync();
    }

    private async Task RecountAsync()
    {
        // With no messages the server is not asked and every count is blanked.
        _hitsByRuleId = Messages.Count > 0
            ? await Client.CountRuleHitsAsync(ViewId, Messages)
            : new Dictionary<string, int>();
    }

    private async Task AddRuleAsync()
    {
        if (!CanAdd) return;
        // The pattern is trimmed before sending; CanAdd already rejects whitespace-only input.
        await Client.AddRuleAsync(ViewId, _pattern.Trim(), _wholeWord, _caseInsensitive);
        _pattern = string.Empty;
        await ReloadAsync();
    }

    private async Task SetEnabledAsync(RedactionRuleDto rule, bool enabled)
    {
        await Client.SetRuleEnabledAsync(rule.RuleId, enabled);
        await ReloadAsync();
    }

    private void RequestDelete(RedactionRuleDto rule) => _pendingDelete = rule;
    private void CancelDelete() => _pendingDelete = null;

    private async Task ConfirmDeleteAsync()
    {
        // Clears the pending rule before the await so the dialog closes at once and a repeated
        // confirm finds null and stops.
        var doomed = _pendingDelete;
        _pendingDelete = null;
        if (doomed is null) return;
        await Client.DeleteRuleAsync(doomed.RuleId);
        await ReloadAsync();
    }
}
