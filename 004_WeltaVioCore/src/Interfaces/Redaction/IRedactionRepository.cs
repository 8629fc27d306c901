/*
 * Data-access contract for the redaction tables, grouped by table: views, rules and their
 * exceptions, manual spans, whole-message marks, export snapshots, the global auto-redact
 * vocabulary, and per-chat applied and dismissal records. Rules, spans, whole-message marks and
 * snapshots are reached through a viewId, while the auto-redact vocabulary takes no chat or view
 * and its applied and dismissal records are keyed by a chatId and stringId pair. Every member is
 * asynchronous and takes an optional cancellation token.
 */
using WeltaVio.Core.Models.Redaction;

namespace WeltaVio.Core.Interfaces.Redaction;

/// <summary>
/// Schema-only data-access for the redaction tables. Returns row models, not domain enums; domain mapping lives in the service layer. Data implements; callers consume.
/// </summary>
public interface IRedactionRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The return type is non-nullable, unlike GetMostRecentlyUsedViewAsync, so the contract offers
    /// no null result for an unknown id; what happens then is left to the implementation.
    /// </summary>
    Task<RedactionViewRow> GetViewByIdAsync(string viewId, CancellationToken cancellationToken = default);
    /// <summary>
    /// includeArchived controls whether archived views come back alongside active ones.
    /// </summary>
    Task<IReadOnlyList<RedactionViewRow>> ListViewsAsync(string chatId, bool includeArchived, CancellationToken cancellationToken = default);
    Task<RedactionViewRow> GetDefaultViewAsync(string chatId, CancellationToken cancellationToken = default);
    Task InsertViewAsync(RedactionViewRow view, CancellationToken cancellationToken = default);
    Task UpdateViewNameAsync(string viewId, string name, CancellationToken cancellationToken = default);
    Task UpdateViewArchivedAsync(string viewId, bool archived, CancellationToken cancellationToken = default);
    /// <summary>
    /// batesRange is nullable, so an export without Bates numbering can still record its time.
    /// </summary>
    Task UpdateViewLastExportedAsync(string viewId, DateTime exportedAt, string? batesRange, CancellationToken cancellationToken = default);

    /// <summary>Bumps the view's last_active_at to "now".</summary>
    Task UpdateViewLastActiveAsync(string viewId, DateTime lastActiveAt, CancellationToken cancellationToken = default);

    /// <summary>Returns the most recently used (non-archived) view for the chat, or null.</summary>
    Task<RedactionViewRow?> GetMostRecentlyUsedViewAsync(string chatId, CancellationToken cancellationToken = default);
    Task DeleteViewAsync(string viewId, CancellationToken cancellationToken = default);
    Task DeleteViewWithCascadeAsync(string viewId, CancellationToken cancellationToken = default);

    Task<RedactionRuleRow> GetRuleByIdAsync(string ruleId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RedactionRuleRow>> ListRulesAsync(string viewId, CancellationToken cancellationToken = default);
    Task InsertRuleAsync(RedactionRuleRow rule, CancellationToken cancellationToken = default);
    Task UpdateRuleEnabledAsync(string ruleId, bool enabled, CancellationToken cancellationToken = default);
    Task DeleteRuleAsync(string ruleId, CancellationToken cancellationToken = default);

    Task InsertRuleExceptionAsync(RedactionRuleExceptionRow exception, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RedactionRuleExceptionRow>> ListRuleExceptionsAsync(string ruleId, CancellationToken cancellationToken = default);
    Task<RedactionRuleExceptionRow> GetRuleExceptionByIdAsync(string exceptionId, CancellationToken cancellationToken = default);
    Task DeleteRuleExceptionAsync(string exceptionId, CancellationToken cancellationToken = default);

    Task InsertManualSpanAsync(RedactionManualSpanRow span, CancellationToken cancellationToken = default);
    /// <summary>
    /// Filters by the view and a set of message ids, so a caller can load spans for a subset of
    /// messages; ListAllManualSpansForViewAsync drops the message filter.
    /// </summary>
    Task<IReadOnlyList<RedactionManualSpanRow>> ListManualSpansAsync(string viewId, IReadOnlyCollection<string> messageIds, CancellationToken cancellationToken = default);
    Task<RedactionManualSpanRow> GetManualSpanByIdAsync(string spanId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RedactionManualSpanRow>> ListAllManualSpansForViewAsync(string viewId, CancellationToken cancellationToken = default);
    Task DeleteManualSpanAsync(string spanId, CancellationToken cancellationToken = default);

    Task InsertWholeMessageAsync(RedactionWholeMessageRow whole, CancellationToken cancellationToken = default);
    /// <summary>
    /// Same view-plus-message-id filtering as ListManualSpansAsync, applied to whole-message marks.
    /// </summary>
    Task<IReadOnlyList<RedactionWholeMessageRow>> ListWholeMessagesAsync(string viewId, IReadOnlyCollection<string> messageIds, CancellationToken cancellationToken = default);
    Task<RedactionWholeMessageRow> GetWholeMessageByIdAsync(string wholeId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RedactionWholeMessageRow>> ListAllWholeMessagesForViewAsync(string viewId, CancellationToken cancellationToken = default);
    Task DeleteWholeMessageAsync(string wholeId, CancellationToken cancellationToken = default);

    Task InsertExportSnapshotAsync(RedactionExportSnapshotRow snapshot, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<RedactionExportSnapshotRow>> ListSnapshotsAsync(string viewId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the same exportedAt and batesRange arguments as UpdateViewLastExportedAsync, combining
    /// the snapshot insert with that view update in one call.
    /// </summary>
    Task InsertExportSnapshotAndUpdateViewAsync(RedactionExportSnapshotRow snapshot, DateTime exportedAt, string? batesRange, CancellationToken cancellationToken = default);
    Task DeleteExportSnapshotAsync(string snapshotId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AutoRedactStringRow>> ListAutoRedactsAsync(CancellationToken cancellationToken = default);
    Task InsertAutoRedactAsync(AutoRedactStringRow row, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a whole AutoRedactStringRow rather than single fields, unlike the view and rule
    /// updates above.
    /// </summary>
    Task UpdateAutoRedactAsync(AutoRedactStringRow row, CancellationToken cancellationToken = default);
    Task DeleteAutoRedactAsync(string stringId, CancellationToken cancellationToken = default);
    Task DeleteAllAutoRedactsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Applied rows carry no view id; they are keyed by chatId and stringId, with the timestamp
    /// supplied by the caller.
    /// </summary>
    Task InsertAutoRedactAppliedAsync(string chatId, string stringId, DateTime appliedAt, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AutoRedactAppliedRecord>> ListAutoRedactAppliedForChatAsync(string chatId, CancellationToken cancellationToken = default);
    Task DeleteAutoRedactAppliedAsync(string chatId, string stringId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Dismissals use the same chatId and stringId key as applied rows, so the same pair can be
    /// looked up in both tables.
    /// </summary>
    Task InsertChatDismissalAsync(string chatId, string stringId, DateTime dismissedAt, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AutoRedactDismissalRecord>> ListAutoRedactDismissalsForChatAsync(string chatId, CancellationToken cancellationToken = default);

    /// <summary>Returns just the string-id set, avoids materializing timestamps for rescans.</summary>
    Task<IReadOnlySet<string>> ListDismissedStringIdsForChatAsync(string chatId, CancellationToken cancellationToken = default);
    Task DeleteChatDismissalAsync(string chatId, string stringId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike DeleteChatDismissalAsync, takes no chatId, so it reaches dismissals for the string in
    /// every chat; it returns an int count.
    /// </summary>
    Task<int> DeleteDismissalsByStringIdAsync(string stringId, CancellationToken cancellationToken = default);
}
