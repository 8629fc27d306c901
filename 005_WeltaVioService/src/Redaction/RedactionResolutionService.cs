/*
 * Records and removes manual redaction marks for a view, either a character span or a whole
 * message, and works out which ranges of each message end up redacted. Each mutation is written
 * through the repository first and only then announced through the optional mutation callback, so
 * no notification goes out for a mark whose store call threw. Resolution combines stored manual
 * spans with matches of the view's enabled rules, hands each message's spans to the merger and
 * flags whole-message marks. Export snapshots serialize the view's built state to JSON, store it
 * with the bates range, and notify the broadcaster with the current device's id.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.Models.Redaction;
using WeltaVio.Core.Redaction;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Redaction;

/// <summary>
/// Service implementation for manual redaction mark operations and effective-redaction resolution.
/// </summary>
internal sealed class RedactionResolutionService : IRedactionResolutionService
{
    /// <summary>
    /// Called after a mark is added or removed; this class always passes null for the chat id.
    /// </summary>
    internal delegate Task BroadcastMutationDelegate(string viewId, string? chatId, CancellationToken ct);

    /// <summary>
    /// Compact output, so the stored snapshot JSON carries no indentation whitespace.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotJsonOptions = new()
    {
        WriteIndented = false,
    };

    private readonly IRedactionRepository _repository;
    private readonly IRedactionEventBroadcaster _broadcaster;
    private readonly IDeviceContextAccessor _contextAccessor;
    private readonly ILogger<RedactionResolutionService> _logger;
    /// <summary>
    /// When null, mark mutations are stored but no notification is sent.
    /// </summary>
    private readonly BroadcastMutationDelegate? _broadcastMutation;
    /// <summary>
    /// When null, resolution returns manual marks only, with no rule matches.
    /// </summary>
    private readonly RedactionRuleService? _ruleService;

    /// <summary>
    /// Falls back to an empty string when there is no accessor, context or device, which rule
    /// resolution treats as having no device and so skips rules.
    /// </summary>
    private string CurrentDeviceUdid =>
        _contextAccessor?.Current?.Device?.Udid ?? string.Empty;

    public RedactionResolutionService(
        IRedactionRepository repository,
        IRedactionEventBroadcaster broadcaster,
        IDeviceContextAccessor contextAccessor,
        ILogger<RedactionResolutionService> logger,
        BroadcastMutationDelegate? broadcastMutation,
        RedactionRuleService? ruleService = null)
    {
        // Only the repository and logger are required; the broadcaster, context accessor, callback
        // and rule service may be null, and each use of them is guarded.
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _broadcaster = broadcaster;
        _contextAccessor = contextAccessor;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _broadcastMutation = broadcastMutation;
        _ruleService = ruleService;
    }

    [LogException(new[] { "viewId", "messageId" })]
    public async Task<RedactionMark> AddManualSpanAsync(string viewId, string messageId, int start, int length,
        CancellationToken cancellationToken = default)
    {
        ValidateId(viewId, nameof(viewId));
        ValidateId(messageId, nameof(messageId));

        // Only lower bounds are checked here; the span end is never compared with the message
        // length.
        if (start < 0)
            throw new ArgumentOutOfRangeException(nameof(start), start, "Start must be >= 0.");
        if (length <= 0)
            throw new ArgumentOutOfRangeException(nameof(length), length, "Length must be > 0.");

        var now = DateTime.UtcNow;
        var spanId = Guid.NewGuid().ToString();
        // End is one past the last covered character, the same form rule spans get from regex
        // matches: start 5 with length 3 stores 5 to 8, covering positions 5, 6 and 7.
        var end = start + length;

        var row = new RedactionManualSpanRow(spanId, viewId, messageId, start, end, now);
        await _repository.InsertManualSpanAsync(row, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Added manual span {SpanId} to view {ViewId} for message {MessageId}",
            spanId, viewId, messageId);

        // The broadcast comes after the insert, so a failed insert throws before any notification.
        if (_broadcastMutation is not null)
            await _broadcastMutation(viewId, null, cancellationToken).ConfigureAwait(false);

        return new RedactionMark(spanId, RedactionMarkKind.ManualSpan, viewId, messageId, start, end, now);
    }

    [LogException(new[] { "viewId", "messageId" })]
    public async Task<RedactionMark> AddWholeMessageAsync(string viewId, string messageId,
        CancellationToken cancellationToken = default)
    {
        ValidateId(viewId, nameof(viewId));
        ValidateId(messageId, nameof(messageId));

        var now = DateTime.UtcNow;
        var wholeId = Guid.NewGuid().ToString();

        var row = new RedactionWholeMessageRow(wholeId, viewId, messageId, now);
        await _repository.InsertWholeMessageAsync(row, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Added whole-message mark {WholeId} to view {ViewId} for message {MessageId}",
            wholeId, viewId, messageId);

        if (_broadcastMutation is not null)
            await _broadcastMutation(viewId, null, cancellationToken).ConfigureAwait(false);

        // Whole-message marks have no range, so start and end are null.
        return new RedactionMark(wholeId, RedactionMarkKind.WholeMessage, viewId, messageId, null, null, now);
    }

    [LogException(new[] { "markId" })]
    public async Task RemoveMarkAsync(string markId, CancellationToken cancellationToken = default)
    {
        ValidateId(markId, nameof(markId));

        // A mark id may belong to either table; the span table is checked first and the
        // whole-message table only if no span was found, just to learn which view to notify.
        var spanRow = await _repository.GetManualSpanByIdAsync(markId, cancellationToken).ConfigureAwait(false);
        var wholeRow = spanRow is null
            ? await _repository.GetWholeMessageByIdAsync(markId, cancellationToken).ConfigureAwait(false)
            : null;

        var viewId = spanRow?.ViewId ?? wholeRow?.ViewId;

        // Both deletes run whatever the lookups found, so removal does not depend on knowing the
        // mark's kind.
        await _repository.DeleteManualSpanAsync(markId, cancellationToken).ConfigureAwait(false);
        await _repository.DeleteWholeMessageAsync(markId, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Removed mark {MarkId}", markId);

        // Without a known view there is nothing to notify, so an id found in neither table
        // produces no broadcast.
        if (!string.IsNullOrEmpty(viewId) && _broadcastMutation is not null)
            await _broadcastMutation(viewId, null, cancellationToken).ConfigureAwait(false);
    }

    [LogException(new[] { "viewId" })]
    public async Task<IReadOnlyDictionary<string, EffectiveRedactionSet>> ResolveEffectiveRedactionsAsync(
        string viewId,
        IReadOnlyCollection<string> messageIds,
        CancellationToken cancellationToken = default)
    {
        ValidateId(viewId, nameof(viewId));
        ArgumentNullException.ThrowIfNull(messageIds);

        var result = new Dictionary<string, EffectiveRedactionSet>(StringComparer.Ordinal);

        // An empty request returns an empty map before the view is looked up, so it succeeds even
        // for an unknown view id.
        if (messageIds.Count == 0)
            return result;

        var view = await _repository.GetViewByIdAsync(viewId, cancellationToken).ConfigureAwait(false);
        if (view is null)
            throw new InvalidOperationException($"View not found: {viewId}");

        // Both lists are fetched for all requested ids in one call each, then grouped in memory.
        var manualSpans = await _repository.ListManualSpansAsync(viewId, messageIds, cancellationToken).ConfigureAwait(false);
        var wholes = await _repository.ListWholeMessagesAsync(viewId, messageIds, cancellationToken).ConfigureAwait(false);

        var spansByMessage = GroupSpansByMessage(manualSpans);
        var wholesByMessage = CollectWholeMessageIds(wholes);
        // Rule matches are appended into the same per-message lists as manual spans, so the merger
        // below sees both sources together.
        await AddRuleSpansAsync(view, messageIds, spansByMessage, cancellationToken).ConfigureAwait(false);

        foreach (var messageId in messageIds)
        {
            // Blank ids get no entry in the result; every other requested id gets one even with no
            // marks, holding an empty merge and no whole-message id, and a repeated id just
            // rewrites the same key.
            if (string.IsNullOrWhiteSpace(messageId))
                continue;

            var spans = spansByMessage.TryGetValue(messageId, out var manual)
                ? manual
                : new List<RedactionSpan>();

            var mergedSpans = RedactionSpanMerger.Merge(spans);
            // A whole-message flag does not discard the spans; the set carries both.
            var isWhole = wholesByMessage.ContainsKey(messageId);

            result[messageId] = new EffectiveRedactionSet(
                messageId,
                isWhole,
                mergedSpans,
                isWhole ? wholesByMessage[messageId] : null);
        }

        return result;
    }

    [LogException(new[] { "viewId", "exportId" })]
    public async Task SnapshotAtExportAsync(string viewId, string exportId, string batesRange,
        CancellationToken cancellationToken = default)
    {
        ValidateId(viewId, nameof(viewId));
        ValidateId(exportId, nameof(exportId));

        if (string.IsNullOrWhiteSpace(batesRange))
            throw new ArgumentException("Bates range cannot be null or whitespace.", nameof(batesRange));

        // Checked before building so an unknown view throws instead of producing a snapshot.
        var view = await _repository.GetViewByIdAsync(viewId, cancellationToken).ConfigureAwait(false);
        if (view is null)
            throw new InvalidOperationException($"View not found: {viewId}");

        var state = await ViewSnapshotBuilder.BuildAsync(_repository, viewId, cancellationToken).ConfigureAwait(false);
        var json = JsonSerializer.Serialize(state, SnapshotJsonOptions);

        var snapshotId = Guid.NewGuid().ToString();
        var now = DateTime.UtcNow;

        var snapshotRow = new RedactionExportSnapshotRow(
            snapshotId,
            viewId,
            exportId,
            batesRange,
            json,
            null,
            now);

        // The same timestamp and bates range go to both the snapshot row and the view update in
        // one repository call.
        await _repository.InsertExportSnapshotAndUpdateViewAsync(
            snapshotRow,
            now,
            batesRange,
            cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Captured export snapshot {SnapshotId} for view {ViewId} export {ExportId} (bates={BatesRange})",
            snapshotId, viewId, exportId, batesRange);

        // Snapshots notify through the broadcaster, not the mutation callback, and include the
        // device id and the view's chat id.
        if (_broadcaster is not null)
        {
            // The view is read again after the update rather than reusing the earlier copy; if it
            // is no longer found, no broadcast is sent.
            var viewDetail = await _repository.GetViewByIdAsync(viewId, cancellationToken).ConfigureAwait(false);
            if (viewDetail is not null)
                await _broadcaster.BroadcastViewUpdatedAsync(CurrentDeviceUdid, viewId, viewDetail.ChatId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Groups by message id with ordinal comparison, keeping the rows' order within each message;
    /// each span keeps its span id and the Manual source so it can be traced back to its row.
    /// </summary>
    private static Dictionary<string, List<RedactionSpan>> GroupSpansByMessage(
        IEnumerable<RedactionManualSpanRow> spans)
    {
        var grouped = new Dictionary<string, List<RedactionSpan>>(StringComparer.Ordinal);
        foreach (var span in spans)
        {
            if (!grouped.TryGetValue(span.MessageId, out var list))
            {
                list = new List<RedactionSpan>();
                grouped[span.MessageId] = list;
            }
            list.Add(new RedactionSpan(span.SpanStart, span.SpanEnd, RedactionSource.Manual, span.SpanId));
        }
        return grouped;
    }

    /// <summary>
    /// Adds the matches of the view's enabled rules in the stored bodies of the view's chat (the
    /// rules and bodies that rule hit counting matches), less each occurrence that an exception
    /// of that rule names at exactly its range. Without a device or a rule service, no rule spans.
    /// </summary>
    private async Task AddRuleSpansAsync(RedactionViewRow view, IReadOnlyCollection<string> messageIds,
        Dictionary<string, List<RedactionSpan>> spansByMessage, CancellationToken cancellationToken)
    {
        var udid = CurrentDeviceUdid;
        if (_ruleService is null || string.IsNullOrEmpty(udid))
            return;

        var (_, rules, bodies) = await _ruleService.ReadRuleMatchingAsync(view.ViewId, udid, view.ChatId, cancellationToken).ConfigureAwait(false);

        // The bodies cover the whole chat, so this set limits the work to the requested messages.
        var wanted = new HashSet<string>(messageIds, StringComparer.Ordinal);
        foreach (var (rule, regex) in rules)
        {
            // Exceptions are loaded once per rule and keyed by message id, start and end, so an
            // exception only cancels a match at exactly that range.
            var exceptions = (await _repository.ListRuleExceptionsAsync(rule.RuleId, cancellationToken).ConfigureAwait(false))
                .Select(e => (e.MessageId, e.SpanStart, e.SpanEnd))
                .ToHashSet();
            foreach (var (messageId, body) in bodies)
            {
                if (!wanted.Contains(messageId) || string.IsNullOrEmpty(body))
                    continue;
                try
                {
                    foreach (Match match in regex.Matches(body))
                    {
                        // Example: a match at index 4 of length 3 gives end 7; an exception for
                        // the same message with range 4 to 7 suppresses it, while one with 4 to 8
                        // does not.
                        var end = match.Index + match.Length;
                        // Zero-length matches are skipped since they would cover no characters.
                        if (match.Length == 0 || exceptions.Contains((messageId, match.Index, end)))
                            continue;
                        // A message with only rule matches gets its list created here.
                        if (!spansByMessage.TryGetValue(messageId, out var list))
                            spansByMessage[messageId] = list = new List<RedactionSpan>();
                        // Rule spans carry no id, unlike manual spans.
                        list.Add(new RedactionSpan(match.Index, end, RedactionSource.Rule, null));
                    }
                }
                catch (RegexMatchTimeoutException)
                {
                    // As in hit counting, a match that times out leaves this message unmasked by the rule.
                }
            }
        }
    }

    /// <summary>
    /// If a message has several whole-message rows, the last one listed supplies the id.
    /// </summary>
    private static Dictionary<string, string> CollectWholeMessageIds(IEnumerable<RedactionWholeMessageRow> wholes)
    {
        var ids = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var whole in wholes)
            ids[whole.MessageId] = whole.WholeId;
        return ids;
    }

    /// <summary>
    /// Shared guard that rejects null, empty and whitespace ids with an ArgumentException naming
    /// the parameter.
    /// </summary>
    private static void ValidateId(string? id, string paramName)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException($"{paramName} cannot be null or whitespace.", paramName);
    }
}
