/*
 * Manages the redaction views of a chat: it creates implicit default, blank and cloned views,
 * renames named views, promotes the unnamed default, archives, hard-deletes archived views, and
 * records which view was last active. Every public method validates its ids and names, reads or
 * writes through the repository, and logs what it changed. When a broadcaster was supplied, each
 * create, rename, promote, archive or delete is announced afterwards with the current device's
 * udid. Blank and cloned views are seeded after insertion with rules built from the chat's applied
 * auto-redacts, skipping any whose signature already exists on the view. Snapshot records
 * describing a view's rules, manual spans, whole-message entries and rule exceptions are declared
 * at the end.
 */
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.Models.Redaction;
using WeltaVio.Service.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WeltaVio.Service.Redaction;

/// <summary>
/// Default implementation of <see cref="IRedactionViewService"/>.
/// </summary>
internal sealed class RedactionViewService : IRedactionViewService
{
    private readonly IRedactionRepository _repository;
    /// <summary>
    /// Nullable in practice: the constructor does not check it, so every broadcast below is guarded
    /// by a null test and skipped when it is absent.
    /// </summary>
    private readonly IRedactionEventBroadcaster _broadcaster;
    /// <summary>
    /// May be null; CurrentDeviceUdid tolerates that by falling back to an empty string.
    /// </summary>
    private readonly IDeviceContextAccessor _contextAccessor;
    private readonly ILogger<RedactionViewService> _logger;

    public RedactionViewService(
        IRedactionRepository repository,
        IRedactionEventBroadcaster broadcaster,
        IDeviceContextAccessor contextAccessor,
        ILogger<RedactionViewService> logger)
    {
        // Only the repository and the logger are required; passing null for either throws at
        // construction, while the broadcaster and the context accessor may be null.
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _broadcaster = broadcaster;
        _contextAccessor = contextAccessor;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Null-conditional chain: a missing accessor, current context or device all yield
    /// string.Empty, so broadcasts still run but carry an empty udid.
    /// </summary>
    private string CurrentDeviceUdid => _contextAccessor?.Current?.Device?.Udid ?? string.Empty;

    // ────────────────────────────────────────────────────────────────────
    // Lifecycle
    // ────────────────────────────────────────────────────────────────────

    [LogException(nameof(chatId), SuccessMessage = "Ensured default view for {chatId}")]
    public async Task<RedactionView> EnsureDefaultViewAsync(string chatId, CancellationToken cancellationToken = default)
    {
        // An existing default row is returned as is, without an insert or a broadcast; only the
        // first call for a chat creates one.
        ValidateId(chatId, nameof(chatId));

        RedactionViewRow? existing = await _repository.GetDefaultViewAsync(chatId, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            return ToDomain(existing);
        }

        // One captured timestamp is used for both CreatedAt and UpdatedAt, so a freshly created
        // row has equal values.
        DateTime now = DateTime.UtcNow;
        RedactionViewRow newRow = new(
            ViewId: Guid.NewGuid().ToString(),
            ChatId: chatId,
            Name: null,                       // implicit default view
            DerivedFromViewId: null,
            LastExportedAt: null,
            LastExportedBatesRange: null,
            LastActiveAt: null,
            Archived: false,
            CreatedAt: now,
            UpdatedAt: now);

        // The broadcast runs only after this insert completes; if the insert throws, no creation
        // event is sent.
        await _repository.InsertViewAsync(newRow, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Created implicit default view {ViewId} for chat {ChatId}", newRow.ViewId, chatId);

        RedactionView domainView = ToDomain(newRow);
        if (_broadcaster is not null)
        {
            await _broadcaster.BroadcastViewCreatedAsync(CurrentDeviceUdid, domainView, cancellationToken).ConfigureAwait(false);
        }

        return domainView;
    }

    [LogException(nameof(chatId))]
    public async Task<IReadOnlyList<RedactionView>> ListViewsAsync(string chatId, bool includeArchived = false, CancellationToken cancellationToken = default)
    {
        ValidateId(chatId, nameof(chatId));

        IReadOnlyList<RedactionViewRow> rows = await _repository.ListViewsAsync(chatId, includeArchived, cancellationToken).ConfigureAwait(false);
        // Presized to the row count; the repository's ordering and its archived filtering are kept
        // unchanged.
        List<RedactionView> list = new(rows.Count);
        foreach (RedactionViewRow row in rows)
        {
            list.Add(ToDomain(row));
        }
        return list;
    }

    [LogException(nameof(chatId), nameof(sourceViewId))]
    public async Task<RedactionView> CreateViewFromAsync(string chatId, string sourceViewId, string newName, CancellationToken cancellationToken = default)
    {
        ValidateId(chatId, nameof(chatId));
        ValidateId(sourceViewId, nameof(sourceViewId));
        ValidateName(newName, nameof(newName));

        // The source must exist and belong to the same chat; the ordinal comparison treats chat
        // ids that differ only in case as different chats.
        RedactionViewRow source = await _repository.GetViewByIdAsync(sourceViewId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Source view not found: {sourceViewId}");

        if (!string.Equals(source.ChatId, chatId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Source view {sourceViewId} belongs to chat {source.ChatId}, not {chatId}.");
        }

        DateTime now = DateTime.UtcNow;
        string newViewId = Guid.NewGuid().ToString();

        RedactionViewRow newRow = new(
            ViewId: newViewId,
            ChatId: chatId,
            Name: newName,
            DerivedFromViewId: sourceViewId,
            LastExportedAt: null,
            LastExportedBatesRange: null,
            LastActiveAt: null,
            Archived: false,
            CreatedAt: now,
            UpdatedAt: now);

        // The view row is inserted first, and then RedactionViewCloner copies the source's content
        // into newViewId with the same timestamp; the returned counts are used only for the log
        // line.
        await _repository.InsertViewAsync(newRow, cancellationToken).ConfigureAwait(false);
        RedactionCloneCounts counts = await RedactionViewCloner.CloneAsync(_repository, sourceViewId, newViewId, now, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation(
            "Cloned view {SourceViewId} into {NewViewId} ({RuleCount} rules, {SpanCount} spans, {WholeCount} whole-messages)",
            sourceViewId, newViewId, counts.RuleCount, counts.SpanCount, counts.WholeCount);

        // Newly-created view: propagate every applied auto-redact that
        // isn't already represented as a rule on this view.
        await InjectAppliedAutoRedactsIntoViewAsync(chatId, newViewId, now, cancellationToken).ConfigureAwait(false);

        RedactionView domainView = ToDomain(newRow);
        if (_broadcaster is not null)
        {
            await _broadcaster.BroadcastViewCreatedAsync(CurrentDeviceUdid, domainView, cancellationToken).ConfigureAwait(false);
        }

        return domainView;
    }

    [LogException(nameof(chatId))]
    public async Task<RedactionView> CreateBlankViewAsync(string chatId, string name, CancellationToken cancellationToken = default)
    {
        ValidateId(chatId, nameof(chatId));
        ValidateName(name, nameof(name));

        DateTime now = DateTime.UtcNow;
        RedactionViewRow row = new(
            ViewId: Guid.NewGuid().ToString(),
            ChatId: chatId,
            Name: name,
            DerivedFromViewId: null,
            LastExportedAt: null,
            LastExportedBatesRange: null,
            LastActiveAt: null,
            Archived: false,
            CreatedAt: now,
            UpdatedAt: now);

        // Unlike CreateViewFromAsync, nothing is cloned and DerivedFromViewId stays null, so the
        // only rules this view starts with are the injected auto-redacts.
        await _repository.InsertViewAsync(row, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Created blank view {ViewId} on chat {ChatId}", row.ViewId, chatId);

        // Roll any applied auto-redacts on this chat into the blank view
        // so the user's mental model "the chat is already redacted" still
        // holds even before they've picked anything.
        await InjectAppliedAutoRedactsIntoViewAsync(chatId, row.ViewId, now, cancellationToken).ConfigureAwait(false);

        RedactionView domainView = ToDomain(row);
        if (_broadcaster is not null)
        {
            await _broadcaster.BroadcastViewCreatedAsync(CurrentDeviceUdid, domainView, cancellationToken).ConfigureAwait(false);
        }

        return domainView;
    }

    [LogException(nameof(viewId))]
    public async Task RenameViewAsync(string viewId, string newName, CancellationToken cancellationToken = default)
    {
        ValidateId(viewId, nameof(viewId));
        ValidateName(newName, nameof(newName));

        RedactionViewRow existing = await _repository.GetViewByIdAsync(viewId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"View not found: {viewId}");

        // A null Name marks the implicit default. Renaming requires a named view and promoting
        // requires an unnamed one, so each view goes through exactly one of the two paths.
        if (existing.Name is null)
        {
            // Implicit default views don't have a name to rename; callers
            // should promote first via PromoteDefaultViewAsync.
            throw new InvalidOperationException("The implicit default view cannot be renamed.");
        }

        await _repository.UpdateViewNameAsync(viewId, newName, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Renamed view {ViewId}", viewId);

        if (_broadcaster is not null)
        {
            // The chat id comes from the row read before the update, because the broadcast needs
            // it and the update call does not return it.
            await _broadcaster.BroadcastViewUpdatedAsync(CurrentDeviceUdid, viewId, existing.ChatId, cancellationToken).ConfigureAwait(false);
        }
    }

    [LogException(nameof(viewId))]
    public async Task PromoteDefaultViewAsync(string viewId, string name, CancellationToken cancellationToken = default)
    {
        ValidateId(viewId, nameof(viewId));
        ValidateName(name, nameof(name));

        RedactionViewRow existing = await _repository.GetViewByIdAsync(viewId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"View not found: {viewId}");

        if (existing.Name is not null)
        {
            // This check mirrors the one in RenameViewAsync, so a named view can only be renamed
            // and never promoted again.
            throw new InvalidOperationException($"View {viewId} is already named '{existing.Name}'. Use RenameViewAsync to rename a named view.");
        }

        await _repository.UpdateViewNameAsync(viewId, name, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Promoted implicit default view {ViewId} to '{Name}'", viewId, name);

        if (_broadcaster is not null)
        {
            await _broadcaster.BroadcastViewUpdatedAsync(CurrentDeviceUdid, viewId, existing.ChatId, cancellationToken).ConfigureAwait(false);
        }
    }

    [LogException(nameof(viewId))]
    public async Task ArchiveViewAsync(string viewId, CancellationToken cancellationToken = default)
    {
        ValidateId(viewId, nameof(viewId));

        // A missing view does not throw here. The archive update is still issued, but the
        // broadcast is skipped because no chat id is known.
        RedactionViewRow? existing = await _repository.GetViewByIdAsync(viewId, cancellationToken).ConfigureAwait(false);
        await _repository.UpdateViewArchivedAsync(viewId, archived: true, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Archived view {ViewId}", viewId);

        if (_broadcaster is not null && existing is not null)
        {
            await _broadcaster.BroadcastViewUpdatedAsync(CurrentDeviceUdid, viewId, existing.ChatId, cancellationToken).ConfigureAwait(false);
        }
    }

    [LogException(nameof(viewId))]
    public async Task DeleteArchivedViewAsync(string viewId, CancellationToken cancellationToken = default)
    {
        ValidateId(viewId, nameof(viewId));

        RedactionViewRow existing = await _repository.GetViewByIdAsync(viewId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"View not found: {viewId}");

        // Hard deletion is a two-step process: a view must already be archived, otherwise this
        // throws and nothing is removed.
        if (!existing.Archived)
        {
            throw new InvalidOperationException($"Cannot hard-delete view {viewId}: archive it first via ArchiveViewAsync.");
        }

        // The chat id was captured before the cascade delete, since the row is gone once this
        // returns.
        await _repository.DeleteViewWithCascadeAsync(viewId, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Hard-deleted archived view {ViewId}", viewId);

        if (_broadcaster is not null)
        {
            await _broadcaster.BroadcastViewDeletedAsync(CurrentDeviceUdid, viewId, existing.ChatId, cancellationToken).ConfigureAwait(false);
        }
    }

    [LogException(nameof(viewId))]
    public async Task MarkViewAsActiveAsync(string viewId, CancellationToken cancellationToken = default)
    {
        ValidateId(viewId, nameof(viewId));
        // No existence check and no broadcast; the stored last-active time is what
        // GetMostRecentlyUsedViewAsync relies on.
        await _repository.UpdateViewLastActiveAsync(viewId, DateTime.UtcNow, cancellationToken).ConfigureAwait(false);
    }

    [LogException(nameof(chatId))]
    public async Task<RedactionView?> GetMostRecentlyUsedViewAsync(string chatId, CancellationToken cancellationToken = default)
    {
        ValidateId(chatId, nameof(chatId));
        // Returns null when the repository finds no candidate view for the chat.
        RedactionViewRow? row = await _repository.GetMostRecentlyUsedViewAsync(chatId, cancellationToken).ConfigureAwait(false);
        return row is null ? null : ToDomain(row);
    }

    // ────────────────────────────────────────────────────────────────────
    // Internal: propagate applied auto-redacts into newly-created views.
    // ────────────────────────────────────────────────────────────────────

    private async Task InjectAppliedAutoRedactsIntoViewAsync(string chatId, string viewId, DateTime now, CancellationToken cancellationToken)
    {
        // Returning early on an empty list avoids loading every auto-redact definition and the
        // view's rules when there is nothing to inject.
        IReadOnlyList<AutoRedactAppliedRecord> applied = await _repository.ListAutoRedactAppliedForChatAsync(chatId, cancellationToken).ConfigureAwait(false);
        if (applied.Count == 0)
        {
            return;
        }

        // Load auto-redact string definitions once so we can decrypt
        // patterns without repeated round-trips.
        IReadOnlyList<AutoRedactStringRow> allStrings = await _repository.ListAutoRedactsAsync(cancellationToken).ConfigureAwait(false);
        // Keyed by StringId with ordinal comparison; duplicate StringId values in the loaded list
        // would make ToDictionary throw.
        Dictionary<string, AutoRedactStringRow> rowsById = allStrings.ToDictionary(r => r.StringId, StringComparer.Ordinal);

        // Existing rules on the new view — used for idempotent dedupe.
        IReadOnlyList<RedactionRuleRow> existingRules = await _repository.ListRulesAsync(viewId, cancellationToken).ConfigureAwait(false);

        // Holds signatures rather than raw patterns, so a rule matches only when its pattern and
        // both flags agree.
        HashSet<string> existingPatterns = new(StringComparer.Ordinal);
        foreach (RedactionRuleRow r in existingRules)
        {
            existingPatterns.Add(BuildRuleSignature(r.Pattern, r.WholeWord, r.CaseInsensitive));
        }

        foreach (AutoRedactAppliedRecord record in applied)
        {
            // An applied record whose string definition is not in the loaded list is skipped
            // without logging.
            if (!rowsById.TryGetValue(record.StringId, out AutoRedactStringRow? stringRow))
            {
                continue;
            }

            // Each stored pattern is decrypted before the signature is built, so comparison and
            // the new rule both use the plain pattern that existing rule rows hold.
            string pattern = AutoRedactEncryption.Decrypt(stringRow.EncryptedPattern);
            string signature = BuildRuleSignature(pattern, stringRow.WholeWord, stringRow.CaseInsensitive);
            if (existingPatterns.Contains(signature))
            {
                continue; // already present, skip
            }

            // Injected rules start enabled and share the creating view's timestamp for CreatedAt
            // and UpdatedAt.
            RedactionRuleRow newRule = new(
                RuleId: Guid.NewGuid().ToString(),
                ViewId: viewId,
                Pattern: pattern,
                WholeWord: stringRow.WholeWord,
                CaseInsensitive: stringRow.CaseInsensitive,
                Enabled: true,
                CreatedAt: now,
                UpdatedAt: now);

            await _repository.InsertRuleAsync(newRule, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Injected applied auto-redact {StringId} into view {ViewId} (rule {RuleId})",
                record.StringId, viewId, newRule.RuleId);
        }
    }

    /// <summary>
    /// Flags come first and the pattern last, so a pattern containing ';' cannot shift the flag
    /// fields. Example: pattern "abc", wholeWord true, caseInsensitive false gives
    /// "ww=1;ci=0;p=abc". The comparison is ordinal, so "Abc" and "abc" produce different
    /// signatures even when caseInsensitive is set.
    /// </summary>
    internal static string BuildRuleSignature(string pattern, bool wholeWord, bool caseInsensitive) =>
        $"ww={(wholeWord ? 1 : 0)};ci={(caseInsensitive ? 1 : 0)};p={pattern}";

    // ────────────────────────────────────────────────────────────────────
    // Mapping helpers
    // ────────────────────────────────────────────────────────────────────

    internal static RedactionView ToDomain(RedactionViewRow row) => new(
        ViewId: row.ViewId,
        ChatId: row.ChatId,
        Name: row.Name,
        DerivedFromViewId: row.DerivedFromViewId,
        LastExportedAt: row.LastExportedAt,
        LastExportedBatesRange: row.LastExportedBatesRange,
        LastActiveAt: row.LastActiveAt,
        Archived: row.Archived,
        CreatedAt: row.CreatedAt,
        UpdatedAt: row.UpdatedAt);

    /// <summary>
    /// Null, empty and whitespace-only ids all throw ArgumentException naming the parameter, before
    /// any repository call is made.
    /// </summary>
    private static void ValidateId(string id, string paramName)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException($"{paramName} cannot be null or whitespace.", paramName);
        }
    }

    /// <summary>
    /// Same rule as ValidateId, applied to display names; a whitespace-only name such as "  " is
    /// rejected.
    /// </summary>
    private static void ValidateName(string name, string paramName)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException($"{paramName} cannot be null or whitespace.", paramName);
        }
    }
}

/// <summary>
/// Groups one view's rules, manual spans, whole-message entries and rule exceptions under its
/// ViewId.
/// </summary>
internal sealed record ViewSnapshotState(
    string ViewId,
    IReadOnlyList<ViewSnapshotRule> Rules,
    IReadOnlyList<ViewSnapshotManualSpan> ManualSpans,
    IReadOnlyList<ViewSnapshotWholeMessage> WholeMessages,
    IReadOnlyList<ViewSnapshotRuleException> RuleExceptions);

/// <summary>
/// Carries the same pattern and flag fields that BuildRuleSignature combines, plus whether the rule
/// is enabled.
/// </summary>
internal sealed record ViewSnapshotRule(
    string RuleId,
    string Pattern,
    bool WholeWord,
    bool CaseInsensitive,
    bool Enabled);
