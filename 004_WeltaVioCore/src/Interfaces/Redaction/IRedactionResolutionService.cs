using WeltaVio.Core.Models.Redaction;

namespace WeltaVio.Core.Interfaces.Redaction;

/// <summary>
/// Owns manual-span / whole-message mark CRUD and the resolution step that
/// merges rule, span, whole-message, and auto-redact marks into one
/// <see cref="EffectiveRedactionSet"/> per message. Split from
/// <see cref="IRedactionRuleService"/> by rule-vs-mark responsibility.
/// </summary>
public interface IRedactionResolutionService
{
    /// <summary>
    /// start and length are offsets into the message text; a length of zero would cover nothing.
    /// </summary>
    Task<RedactionMark> AddManualSpanAsync(string viewId, string messageId, int start, int length, CancellationToken cancellationToken = default);
    /// <summary>
    /// Masks the whole message regardless of its text, so no spans are needed.
    /// </summary>
    Task<RedactionMark> AddWholeMessageAsync(string viewId, string messageId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a mark id of either kind; rule marks are not removed here because they come from
    /// redaction_rules.
    /// </summary>
    Task RemoveMarkAsync(string markId, CancellationToken cancellationToken = default);

    /// <summary>Folds rule, manual-span, whole-message, and auto-redact marks per message into <see cref="EffectiveRedactionSet"/>; auto-redact offsets stride over applied + non-dismissed strings.</summary>
    Task<IReadOnlyDictionary<string, EffectiveRedactionSet>> ResolveEffectiveRedactionsAsync(string viewId, IReadOnlyCollection<string> messageIds, CancellationToken cancellationToken = default);

    /// <summary>Records applied marks + rule exceptions for the export-log entry's UUID; called by every export consumer after a successful write, nothing-happened outputs and all-skipped selections defer.</summary>
    Task SnapshotAtExportAsync(string viewId, string exportId, string? batesRange, CancellationToken cancellationToken = default);
}
