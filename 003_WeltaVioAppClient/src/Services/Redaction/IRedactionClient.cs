using WeltaVio.Core.Models.Dtos.Redaction;


namespace WeltaVio.App.Client.Services.Redaction;


/// <summary>
/// Client for the App's REST API — redaction views, rules, exceptions, manual
/// redactions, and the pairing-global auto-redact queue — against WeltaVio.Server.
/// </summary>
public interface IRedactionClient
{
    /// <summary>Ensure the chat has a "Default view", creating it on first access
    /// (auto-enabling "Texting Numbers" there); returns it.</summary>
    Task<RedactionViewDto> EnsureDefaultViewAsync(string chatId, CancellationToken ct = default);

    /// <summary>Active (not-archived) views for the chat, oldest first; includes archived
    /// ones too when <paramref name="includeArchived"/>.</summary>
    Task<IReadOnlyList<RedactionViewDto>> ListViewsAsync(string chatId, bool includeArchived = false, CancellationToken ct = default);

    /// <summary>Create a named view copied entirely from an existing view (same chat).</summary>
    Task<RedactionViewDto> CreateViewFromAsync(string chatId, string sourceViewId, string newName, CancellationToken ct = default);

    /// <summary>Create a named view in the chat from scratch — no rules, no redactions, not
    /// auto-enabled; the "start from scratch" counterpart to <see cref="CreateViewFromAsync"/>.</summary>
    Task<RedactionViewDto> CreateBlankViewAsync(string chatId, string name, CancellationToken ct = default);

    /// <summary>
    /// Renames only the given view. Whether a "Default view" can be renamed, or a name may repeat
    /// within the chat, is left to the server.
    /// </summary>
    Task RenameViewAsync(string viewId, string newName, CancellationToken ct = default);

    /// <summary>Archive (soft-delete) a non-protected view. The server refuses to archive a
    /// "Default view".</summary>
    Task ArchiveViewAsync(string viewId, CancellationToken ct = default);

    /// <summary>Permanently delete an archived (non-protected) view.</summary>
    Task DeleteArchivedViewAsync(string viewId, CancellationToken ct = default);

    /// <summary>The chat's most recently used redaction view, or <c>null</c> for a chat that's
    /// never been opened — distinct from <see cref="EnsureDefaultViewAsync"/>, which creates
    /// the "Default view" as a side effect. See <see cref="RedactionViewDto.LastUsedAt"/>.</summary>
    Task<RedactionViewDto?> GetMostRecentlyUsedViewAsync(string chatId, CancellationToken ct = default);

    /// <summary>Explicitly mark a view as in use — the record of what the Console's "Chats"
    /// panel shows for dictation-based redaction-view selection. Bumps the chat's
    /// <see cref="RedactionViewDto.LastUsedAt"/>; there's no accompanying change event, since
    /// this only needs to refresh the *next* Chats-panel render, not re-render the chat
    /// itself.</summary>
    Task SetActiveViewAsync(string viewId, CancellationToken ct = default);

    // Rules.
    Task<IReadOnlyList<RedactionRuleDto>> ListRulesAsync(string viewId, CancellationToken ct = default);
    /// <summary>
    /// Adds a rule to the view's rule list. Rules are evaluated by the same matcher the hit counts
    /// use, so wholeWord and caseInsensitive set here also shape the counts and the "Hits" filter.
    /// </summary>
    Task<RedactionRuleDto> AddRuleAsync(string viewId, string pattern, bool wholeWord, bool caseInsensitive, CancellationToken ct = default);
    /// <summary>
    /// Switches the whole rule on or off without deleting it. Its exceptions stay attached and
    /// apply again if it is re-enabled.
    /// </summary>
    Task SetRuleEnabledAsync(string ruleId, bool enabled, CancellationToken ct = default);
    /// <summary>
    /// Deleting a rule removes it from the view; per-occurrence exceptions are addressed by rule
    /// id, so they have nothing left to apply to.
    /// </summary>
    Task DeleteRuleAsync(string ruleId, CancellationToken ct = default);

    /// <summary>Per-occurrence exceptions on a rule — specific (message, start, length)
    /// instances it shouldn't match, beyond the whole-rule <c>enabled</c> toggle.</summary>
    Task<IReadOnlyList<RedactionRuleExceptionDto>> ListRuleExceptionsAsync(string ruleId, CancellationToken ct = default);
    /// <summary>
    /// Start and length are character offsets within the message body that was matched. An
    /// exception only suppresses the occurrence at exactly that range, so the values must be the
    /// matched occurrence's own coordinates.
    /// </summary>
    Task<RedactionRuleExceptionDto> AddRuleExceptionAsync(string ruleId, string messageId, int start, int length, CancellationToken ct = default);
    /// <summary>
    /// Takes the exception's own id, not the rule id, so one occurrence can be restored without
    /// touching the others on the same rule.
    /// </summary>
    Task RemoveRuleExceptionAsync(string exceptionId, CancellationToken ct = default);

    /// <summary>How many times each of this view's rules matches across <paramref name="messages"/>
    /// (the chat's window/cache), keyed by rule id — shares <c>TranscriptRuleMatcher</c>'s
    /// matching with the redact pipeline, so a rule showing a nonzero count is guaranteed to
    /// actually strip the same text when the chat is redacted.</summary>
    Task<IReadOnlyDictionary<string, int>> CountRuleHitsAsync(string viewId, IReadOnlyList<RedactionMessageBody> messages, CancellationToken ct = default);

    /// <summary>Like <see cref="CountRuleHitsAsync"/>, but against the chat's whole
    /// materialized transcript (every page, until the last one) rather than a caller-supplied
    /// window — one POST per page through to the server, which re-derives authoritative page
    /// content from its own cache. For the editor's Rules-tab match count. The server
    /// deliberately ignores caller-supplied rule exceptions on this path: it has no window
    /// coordinate space to index them by, and the editor's Occurrences tab is the place that
    /// shows and manages exceptions.</summary>
    Task<IReadOnlyDictionary<string, int>> CountRuleHitsForChatAsync(string viewId, string chatId, CancellationToken ct = default);

    /// <summary>The distinct message ids <paramref name="ruleId"/> redacts at least one
    /// occurrence of, within <paramref name="messages"/> (the chat's window/cache again),
    /// first-occurrence order — exactly the set of messages its Rules tab's "Hits" filter keeps
    /// having. Shares <c>TranscriptRuleMatcher</c>'s matching with the redact pipeline (and so
    /// with the same disabled-rule/exception-skipping the occurrence count and the match sheets'
    /// highlighting use), so every message it lists is guaranteed to actually carry at least one
    /// new black box under this view's overlay once the chat is redacted (see
    /// <c>TranscriptRedactor.BuildTranscriptHtml</c>'s <c>excludeMatchingRuleIds</c>).
    /// Empty when there is no window/cache yet, or the rule is
    /// unknown.</summary>
    Task<IReadOnlyList<string>> ListRuleHitMessagesAsync(string viewId, string ruleId, IReadOnlyList<RedactionMessageBody> messages, CancellationToken ct = default);

    // Manual redactions (explicit selections through Hybrid Mode, and whole-message removals).
    Task<RedactionMarkDto> AddManualRedactionAsync(ManualRedactionRequest request, CancellationToken ct = default);
    /// <summary>
    /// Marks the entire message for redaction in this view rather than a character range. It is
    /// removed again through RemoveMarkAsync like any other mark.
    /// </summary>
    Task<RedactionMarkDto> AddWholeMessageAsync(string viewId, string messageId, CancellationToken ct = default);
    /// <summary>
    /// Removes manual range marks and whole-message marks alike, since both come back as
    /// RedactionMarkDto.
    /// </summary>
    Task RemoveMarkAsync(string markId, CancellationToken ct = default);

    // Auto-redact strings (pairing-global queue — never re-scans history).
    Task<IReadOnlyList<AutoRedactStringDto>> ListAutoRedactsAsync(CancellationToken ct = default);
    /// <summary>
    /// The pattern goes onto the pairing-global queue, not a single view. Past messages are never
    /// re-scanned, so existing history is only affected once a match is applied for a chat.
    /// </summary>
    Task<AutoRedactStringDto> AddAutoRedactAsync(string rawPattern, bool wholeWord, bool caseInsensitive, CancellationToken ct = default);
    /// <summary>
    /// Takes the queued string's id. This removes it from the global queue, unlike apply or
    /// dismiss, which settle it for one chat only.
    /// </summary>
    Task RemoveAutoRedactAsync(string stringId, CancellationToken ct = default);

    /// <summary>Auto-redact-string matches in new messages for <paramref name="chatId"/>'s
    /// default redaction view (one the string isn't already redacting there) — preview-only.</summary>
    Task<IReadOnlyList<AutoRedactMatchDto>> FindAutoRedactMatchesAsync(string chatId, IReadOnlyList<RedactionMessageBody> messages, CancellationToken ct = default);

    /// <summary>The chat's unresolved auto-redact matches: any-number-of-messages-new-or-
    /// from-a-number-added-late scan, minus already-actioned strings and active tombstones.</summary>
    Task<IReadOnlyList<UnsettledAutoRedactMatchDto>> GetUnsettledAutoRedactMatchesAsync(string chatId, IReadOnlyList<RedactionMessageBody> messages, CancellationToken ct = default);

    /// <summary>Apply an auto-redact string: materialize its matches into the chat's
    /// default redaction view (dedupe-by-range), record an action, and tombstone the
    /// string off the active queue.</summary>
    Task ApplyAutoRedactAsync(string chatId, string stringId, CancellationToken ct = default);

    /// <summary>Dismiss an auto-redact string for this chat without redacting — changes
    /// nothing in the view, tombstones the string off the active queue.</summary>
    Task DismissAutoRedactAsync(string chatId, string stringId, CancellationToken ct = default);

    /// <summary>Resolve the effective redaction set (rule hits minus exceptions, manual
    /// regions, whole-message flags) for the given messages — for callers that drive rule
    /// redaction independently of <c>TranscriptRedactor</c> itself (the visible/buffer
    /// bridge ensuring markers cover rule matches). Unknown view id → empty dictionary.</summary>
    Task<IReadOnlyDictionary<string, EffectiveRedactionSetDto>> ResolveEffectiveRedactionsAsync(string viewId, IReadOnlyList<string> messageIds, CancellationToken ct = default);
}
