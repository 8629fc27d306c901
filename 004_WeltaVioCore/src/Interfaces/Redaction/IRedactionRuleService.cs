using WeltaVio.Core.Models.Redaction;

namespace WeltaVio.Core.Interfaces.Redaction;

/// <summary>
/// Owns redaction rule CRUD, rule exceptions, and rule-hit counting.
/// Splits the rule-only concerns from
/// <see cref="IRedactionResolutionService"/> (manual span / whole-message mark CRUD)
/// along the rule-vs-mark responsibility boundary.
/// </summary>
public interface IRedactionRuleService
{
    /// <summary>
    /// Rules belong to a view, so the same pattern can be on in one view and absent in another.
    /// </summary>
    Task<IReadOnlyList<RedactionRule>> ListRulesAsync(string viewId, CancellationToken cancellationToken = default);
    Task<RedactionRule> AddRuleAsync(string viewId, string pattern, bool wholeWord, bool caseInsensitive, CancellationToken cancellationToken = default);
    Task SetRuleEnabledAsync(string ruleId, bool enabled, CancellationToken cancellationToken = default);
    Task DeleteRuleAsync(string ruleId, CancellationToken cancellationToken = default);
    /// <summary>
    /// An exception exempts one span of one message from a single rule, leaving the rule active
    /// elsewhere.
    /// </summary>
    Task<RedactionRuleException> AddRuleExceptionAsync(string ruleId, string messageId, int start, int length, CancellationToken cancellationToken = default);
    Task RemoveRuleExceptionAsync(string exceptionId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RedactionRuleException>> ListRuleExceptionsAsync(string ruleId, CancellationToken cancellationToken = default);

    /// <summary>Per-rule count of non-exempt matches for the live preview UI; caller supplies scan inputs so Core stays independent of UI types.</summary>
    Task<IReadOnlyDictionary<string, int>> CountRuleHitsAsync(string viewId, IReadOnlyCollection<AutoRedactScannableMessage> messages, CancellationToken cancellationToken = default);

    /// <summary>Per-rule count of non-exempt matches restricted to one chat — sidebar hover popover; walks the whole-database index then filters to the chat.</summary>
    Task<IReadOnlyDictionary<string, int>> CountRuleHitsForChatAsync(string viewId, string deviceUdid, string chatId, CancellationToken cancellationToken = default);

    /// <summary>Message IDs where the named rule matches with non-empty post-span-filter coverage — per-rule count popover.</summary>
    Task<IReadOnlyList<string>> ListRuleHitMessagesAsync(string viewId, string ruleId, IReadOnlyCollection<AutoRedactScannableMessage> messages, CancellationToken cancellationToken = default);
}
