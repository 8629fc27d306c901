/*
 * Lists the active redaction view's rules as cards with match counts and lets the user toggle,
 * find, remove or add rules. OnParametersSetAsync calls ReloadAsync, which fetches the rules and
 * then a hit-count dictionary keyed by rule id; the cards read that dictionary through HitsFor.
 * Toggling, a confirmed delete and adding a rule each go through Client, then reload, then raise
 * RulesChanged so the host can react to the new rule set. Removal takes two steps: RequestRemove
 * stores the rule, which opens the confirmation dialog, and ConfirmRemoveAsync or CancelRemove
 * clears it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.App.Client.Components.Dialogs;
using WeltaVio.App.Client.Services.Redaction;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Components.Redaction;

/// <summary>
/// The auto-redact <see cref="RedactionSection"/>: the active view's rules over
/// their literal text, each with an enable toggle, match count, and Find / Remove
/// affordances, above an inline + Add a rule form.
/// </summary>
public class AutoRedactRulesSection : ComponentBase
{
    /// <summary>The redaction client — rules and hit counts.</summary>
    [Parameter, EditorRequired]
    public IRedactionClient Client { get; set; } = default!;

    /// <summary>The redaction view whose rules list and match counts show.</summary>
    [Parameter]
    public string? ViewId { get; set; }

    /// <summary>The chat's messages, searched for match counts.</summary>
    [Parameter]
    public IReadOnlyList<RedactionMessageBody> Messages { get; set; } = Array.Empty<RedactionMessageBody>();

    /// <summary>Fired with a rule when one of its matches should be located in the chat.</summary>
    [Parameter]
    public EventCallback<RedactionRuleDto> OnFindRule { get; set; }

    /// <summary>Fired after a rule is added, removed, or toggled — the redaction cascade.</summary>
    [Parameter]
    public EventCallback RulesChanged { get; set; }

    /// <summary>The active view's rules — empty when there is no view.</summary>
    public IReadOnlyList<RedactionRuleDto> Rules { get; private set; } = Array.Empty<RedactionRuleDto>();

    /// <summary>
    /// Each reload replaces this dictionary rather than changing it in place, and ids are compared
    /// ordinally; a rule id with no entry reads as zero hits.
    /// </summary>
    private IReadOnlyDictionary<string, int> _hitsByRuleId = new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// A non-null value opens the confirmation dialog, and the dialog shows this rule's pattern.
    /// </summary>
    private RedactionRuleDto? _pendingRemove;
    /// <summary>
    /// Set by the reference capture only once a RuleAddForm has rendered, and used to focus its
    /// pattern input.
    /// </summary>
    private RuleAddForm? _addForm;
    private bool _addFormOpen;
    /// <summary>
    /// Starts at -1, which Messages.Count can never equal, so the first parameter set always
    /// reloads.
    /// </summary>
    private int _loadedMessageCount = -1;
    private string? _loadedViewId;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RedactionSection>(0);
        builder.AddComponentParameter(1, "Title", "Auto-redact rules");
        builder.AddComponentParameter(2, "Count", Rules.Count);
        builder.AddComponentParameter(3, "CssClass", "redaction-rules-section");
        // The section body is passed as a fragment, so BuildSectionContent runs only when
        // RedactionSection renders its child content.
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildSectionContent);
        builder.CloseComponent();

        // The dialog is always in the tree; only its IsOpen parameter follows _pendingRemove.
        builder.OpenComponent<RemoveRuleConfirmation>(5);
        builder.AddComponentParameter(6, "IsOpen", _pendingRemove is not null);
        builder.AddComponentParameter(7, "Pattern", _pendingRemove?.Pattern);
        builder.AddComponentParameter(8, "OnConfirmed", EventCallback.Factory.Create(this, ConfirmRemoveAsync));
        builder.AddComponentParameter(9, "OnCancelled", EventCallback.Factory.Create(this, CancelRemove));
        builder.CloseComponent();
    }

    private void BuildSectionContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "redaction-rule-cards");
        foreach (var rule in Rules)
        {
            // The same sequence numbers repeat on each pass of the loop, so SetKey on RuleId is
            // what lets the diff match each card to its rule after a reload removes or reorders
            // rules.
            builder.OpenComponent<RuleCard>(2);
            builder.AddComponentParameter(3, "Rule", rule);
            builder.AddComponentParameter(4, "HitCount", HitsFor(rule.RuleId));
            builder.AddComponentParameter(5, "OnToggle", EventCallback.Factory.Create<RedactionRuleDto>(this, ToggleAsync));
            builder.AddComponentParameter(6, "OnFind", EventCallback.Factory.Create<RedactionRuleDto>(this, FindAsync));
            builder.AddComponentParameter(7, "OnRemove", EventCallback.Factory.Create<RedactionRuleDto>(this, RequestRemove));
            builder.SetKey(rule.RuleId);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "redaction-rule-add-affordance");
        builder.AddAttribute(11, "data-testid", "redaction-rule-add-opener");
        builder.AddAttribute(12, "aria-expanded", _addFormOpen ? "true" : "false");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAddForm));
        builder.AddContent(14, "+ Add a rule");
        builder.CloseElement();

        if (_addFormOpen)
        {
            builder.OpenComponent<RuleAddForm>(15);
            builder.AddComponentParameter(16, "Client", Client);
            builder.AddComponentParameter(17, "ViewId", ViewId);
            builder.AddComponentParameter(18, "RuleAdded", EventCallback.Factory.Create(this, OnRuleAdded));
            // Keeps a reference to the live form so ToggleAddForm can move focus into it.
            builder.AddComponentReferenceCapture(19, value => _addForm = (RuleAddForm)value);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// The check compares only the message count, so replacing 10 messages with 10 different ones
    /// keeps the earlier hit counts.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Reload the rules only when the view changes or its message set does.
        if (_loadedViewId != ViewId || _loadedMessageCount != Messages.Count)
        {
            // The keys are recorded before the await, so a parameter set with the same values that
            // arrives during the reload does not start a second one.
            _loadedViewId = ViewId;
            _loadedMessageCount = Messages.Count;
            await ReloadAsync();
        }
    }

    private async Task ReloadAsync()
    {
        // With no view the lists are cleared locally and Client is not called.
        if (string.IsNullOrEmpty(ViewId))
        {
            Rules = Array.Empty<RedactionRuleDto>();
            _hitsByRuleId = new Dictionary<string, int>(StringComparer.Ordinal);
            return;
        }

        Rules = await Client.ListRulesAsync(ViewId);
        // Hit counts are requested only when there are messages; with none, every card shows 0.
        _hitsByRuleId = Messages.Count > 0
            ? await Client.CountRuleHitsAsync(ViewId, Messages)
            : new Dictionary<string, int>(StringComparer.Ordinal);
    }

    private int HitsFor(string ruleId) =>
        _hitsByRuleId.TryGetValue(ruleId, out var hits) ? hits : 0;

    private async Task ToggleAsync(RedactionRuleDto rule)
    {
        // Sends the inverse of Enabled as the card's DTO held it; the reload then picks up the
        // stored state.
        await Client.SetRuleEnabledAsync(rule.RuleId, !rule.Enabled);
        await ReloadAsync();
        // Raised after the local reload, so the host is notified once Rules already holds the new
        // state.
        await RulesChanged.InvokeAsync();
    }

    private Task FindAsync(RedactionRuleDto rule) => OnFindRule.InvokeAsync(rule);

    private void RequestRemove(RedactionRuleDto rule) => _pendingRemove = rule;

    private void CancelRemove() => _pendingRemove = null;

    private async Task ConfirmRemoveAsync()
    {
        var rule = _pendingRemove;
        // Cleared before the delete is awaited, so the dialog closes on the next render and a
        // repeated confirm finds null and returns.
        _pendingRemove = null;
        if (rule is null)
        {
            return;
        }

        await Client.DeleteRuleAsync(rule.RuleId);
        await ReloadAsync();
        await RulesChanged.InvokeAsync();
    }

    /// <summary>Fired by <see cref="RuleAddForm"/> once a rule is added — reloads, closes.</summary>
    private async Task OnRuleAdded()
    {
        await ReloadAsync();
        // Closing removes the form from the tree, so the next open renders a fresh RuleAddForm.
        _addFormOpen = false;
        await RulesChanged.InvokeAsync();
    }

    /// <summary>The muted "+ Add a rule" affordance toggles the inline form.</summary>
    private async Task ToggleAddForm()
    {
        _addFormOpen = !_addFormOpen;
        if (_addFormOpen)
        {
            // Queues a render so the form can appear; focus is attempted only if a form reference
            // has already been captured.
            StateHasChanged();
            if (_addForm is not null)
            {
                await _addForm.FocusPatternAsync();
            }
        }
    }
}
