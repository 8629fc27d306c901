/*
 * Manages redaction rules and their per-message span exceptions for a view, and counts or lists
 * which messages each rule matches. Every mutation writes through the repository first, then logs,
 * then, when a broadcast delegate was supplied, announces the affected view with no chat id.
 * Deletes and exception changes look up the owning rule before writing so the view is still known
 * afterwards. Hit counting builds one regex per enabled rule through RedactionRuleRegexFactory.
 * For a stored chat, ReadRuleMatchingAsync gathers rules, built regexes and message content in one
 * place.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.Models.Redaction;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Redaction;

/// <summary>
/// Holds no mutable state of its own; every call reads and writes through the repository, so
/// instances can be shared.
/// </summary>
internal sealed class RedactionRuleService : IRedactionRuleService
{
    private readonly IRedactionRepository _repository;
    /// <summary>
    /// May be null, and is then never dereferenced; chat content reads are skipped and chat hit
    /// counts stay zero.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<RedactionRuleService> _logger;
    /// <summary>
    /// May be null; every mutation checks it before invoking, so a null delegate means changes are
    /// stored but not announced.
    /// </summary>
    private readonly BroadcastDelegate _broadcastMutation;

    public RedactionRuleService(
        IRedactionRepository repository,
        IServiceScopeFactory scopeFactory,
        ILogger<RedactionRuleService> logger,
        BroadcastDelegate broadcastMutation)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _scopeFactory = scopeFactory;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _broadcastMutation = broadcastMutation;
    }

    [LogException(nameof(viewId))]
    public async Task<IReadOnlyList<RedactionRule>> ListRulesAsync(
        string viewId,
        CancellationToken cancellationToken = default)
    {
        ValidateId(viewId, nameof(viewId));
        // Output keeps the repository's row order; an empty view yields an empty list, not null.
        var rows = await _repository.ListRulesAsync(viewId, cancellationToken).ConfigureAwait(false);
        var result = new List<RedactionRule>(rows.Count);
        foreach (var row in rows)
        {
            result.Add(ToDomain(row));
        }

        return result;
    }

    [LogException(nameof(viewId))]
    public async Task<RedactionRule> AddRuleAsync(
        string viewId,
        string pattern,
        bool wholeWord,
        bool caseInsensitive,
        CancellationToken cancellationToken = default)
    {
        ValidateId(viewId, nameof(viewId));
        // Only null and empty are rejected here, so a whitespace-only pattern is stored as given.
        if (string.IsNullOrEmpty(pattern))
        {
            throw new ArgumentException("Pattern cannot be null or empty.", nameof(pattern));
        }

        // Read once so CreatedAt and UpdatedAt of a new rule are equal; new rules always start
        // enabled.
        var now = DateTime.UtcNow;
        var row = new RedactionRuleRow(
            RuleId: Guid.NewGuid().ToString(),
            ViewId: viewId,
            Pattern: pattern,
            WholeWord: wholeWord,
            CaseInsensitive: caseInsensitive,
            Enabled: true,
            CreatedAt: now,
            UpdatedAt: now);

        await _repository.InsertRuleAsync(row, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Added rule {RuleId} to view {ViewId}", row.RuleId, viewId);

        // The broadcast runs only after the insert completes, so listeners that re-read the view
        // see the new rule.
        if (_broadcastMutation != null)
        {
            await _broadcastMutation.Invoke(viewId, chatId: null, cancellationToken).ConfigureAwait(false);
        }

        return ToDomain(row);
    }

    [LogException(nameof(ruleId))]
    public async Task SetRuleEnabledAsync(
        string ruleId,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        ValidateId(ruleId, nameof(ruleId));

        // Read before the update to learn which view to broadcast to; the update still runs when
        // no rule is found, but then nothing is broadcast.
        var existing = await _repository.GetRuleByIdAsync(ruleId, cancellationToken).ConfigureAwait(false);

        await _repository.UpdateRuleEnabledAsync(ruleId, enabled, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Set rule {RuleId} enabled={Enabled}", ruleId, enabled);

        if (existing is not null && _broadcastMutation != null)
        {
            await _broadcastMutation.Invoke(existing.ViewId, chatId: null, cancellationToken).ConfigureAwait(false);
        }
    }

    [LogException(nameof(ruleId))]
    public async Task DeleteRuleAsync(
        string ruleId,
        CancellationToken cancellationToken = default)
    {
        ValidateId(ruleId, nameof(ruleId));

        // Must happen before the delete: once the row is gone its ViewId can no longer be read.
        var existing = await _repository.GetRuleByIdAsync(ruleId, cancellationToken).ConfigureAwait(false);

        await _repository.DeleteRuleAsync(ruleId, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Deleted rule {RuleId}", ruleId);

        if (existing is not null && _broadcastMutation != null)
        {
            await _broadcastMutation.Invoke(existing.ViewId, chatId: null, cancellationToken).ConfigureAwait(false);
        }
    }

    [LogException(nameof(ruleId), nameof(messageId))]
    public async Task<RedactionRuleException> AddRuleExceptionAsync(
        string ruleId,
        string messageId,
        int start,
        int length,
        CancellationToken cancellationToken = default)
    {
        ValidateId(ruleId, nameof(ruleId));
        ValidateId(messageId, nameof(messageId));
        if (start < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(start), start, "Start must be >= 0.");
        }

        // Zero-length spans are rejected; only positive lengths reach the stored row.
        if (length <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(length), length, "Length must be > 0.");
        }

        // SpanEnd is start plus length, an end just past the span: start 5 with length 3 stores
        // SpanStart 5 and SpanEnd 8.
        var row = new RedactionRuleExceptionRow(
            ExceptionId: Guid.NewGuid().ToString(),
            RuleId: ruleId,
            MessageId: messageId,
            SpanStart: start,
            SpanEnd: start + length);

        await _repository.InsertRuleExceptionAsync(row, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation(
            "Added rule exception {ExceptionId} on rule {RuleId} for message {MessageId}",
            row.ExceptionId,
            ruleId,
            messageId);

        // The exception's parent rule belongs to one view; look it up to route the broadcast.
        var rule = await _repository.GetRuleByIdAsync(ruleId, cancellationToken).ConfigureAwait(false);
        // The exception row is already inserted at this point; if its rule is not found, the call
        // still succeeds but no broadcast is sent.
        if (rule is not null && _broadcastMutation != null)
        {
            await _broadcastMutation.Invoke(rule.ViewId, chatId: null, cancellationToken).ConfigureAwait(false);
        }

        return ToDomainException(row);
    }

    [LogException(nameof(exceptionId))]
    public async Task RemoveRuleExceptionAsync(
        string exceptionId,
        CancellationToken cancellationToken = default)
    {
        ValidateId(exceptionId, nameof(exceptionId));

        // Look up the parent rule before deleting so we can route the broadcast by view.
        var existing =
            await _repository.GetRuleExceptionByIdAsync(exceptionId, cancellationToken).ConfigureAwait(false);
        // Two lookups, exception then its rule, both done before the delete so the view id
        // survives it; a missing exception skips the rule read entirely.
        var rule = existing is null
            ? null
            : await _repository.GetRuleByIdAsync(existing.RuleId, cancellationToken).ConfigureAwait(false);

        await _repository.DeleteRuleExceptionAsync(exceptionId, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Removed rule exception {ExceptionId}", exceptionId);

        if (rule is not null && _broadcastMutation != null)
        {
            await _broadcastMutation.Invoke(rule.ViewId, chatId: null, cancellationToken).ConfigureAwait(false);
        }
    }

    [LogException(nameof(ruleId))]
    public async Task<IReadOnlyList<RedactionRuleException>> ListRuleExceptionsAsync(
        string ruleId,
        CancellationToken cancellationToken = default)
    {
        ValidateId(ruleId, nameof(ruleId));
        var rows =
            await _repository.ListRuleExceptionsAsync(ruleId, cancellationToken).ConfigureAwait(false);
        var result = new List<RedactionRuleException>(rows.Count);
        foreach (var row in rows)
        {
            result.Add(ToDomainException(row));
        }

        return result;
    }

    /// <summary>
    /// Returns one entry per rule of the view, keyed by rule id, counting messages that match at
    /// least once rather than occurrences.
    /// </summary>
    [LogException(nameof(viewId))]
    public async Task<IReadOnlyDictionary<string, int>> CountRuleHitsAsync(
        string viewId,
        IReadOnlyCollection<AutoRedactScannableMessage> messages,
        CancellationToken cancellationToken = default)
    {
        ValidateId(viewId, nameof(viewId));
        ArgumentNullException.ThrowIfNull(messages);

        var rules = await _repository.ListRulesAsync(viewId, cancellationToken).ConfigureAwait(false);

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var rule in rules)
        {
            // Seeding zero first means disabled, empty-pattern and unbuildable rules still appear
            // in the result: with rules A (enabled, matching 2 of 3 messages) and B (disabled),
            // the result is {A: 2, B: 0}.
            counts[rule.RuleId] = 0;
            if (!rule.Enabled || string.IsNullOrEmpty(rule.Pattern))
            {
                continue;
            }

            var regex = RedactionRuleRegexFactory.Build(rule.Pattern, rule.WholeWord, rule.CaseInsensitive, _logger);
            if (regex is null)
            {
                continue;
            }

            var hits = 0;
            foreach (var message in messages)
            {
                // Checked per message inside each rule's pass, so a large batch can be cancelled
                // midway through any rule.
                cancellationToken.ThrowIfCancellationRequested();
                if (RedactionRuleRegexFactory.MessageMatchesRule(regex, message))
                {
                    hits++;
                }
            }

            counts[rule.RuleId] = hits;
        }

        return counts;
    }

    // Counts rule hits against the stored message content of one chat,
    // read through its own DI scope.
    [LogException(nameof(viewId), nameof(chatId))]
    public async Task<IReadOnlyDictionary<string, int>> CountRuleHitsForChatAsync(
        string viewId,
        string deviceUdid,
        string chatId,
        CancellationToken cancellationToken = default)
    {
        // Unlike CountRuleHitsAsync, the messages come from storage for one chat rather than from
        // the caller.
        ValidateId(viewId, nameof(viewId));
        ValidateId(deviceUdid, nameof(deviceUdid));
        ValidateId(chatId, nameof(chatId));

        var (rules, enabledRules, messages) = await ReadRuleMatchingAsync(viewId, deviceUdid, chatId, cancellationToken).ConfigureAwait(false);
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        // Keys come from all rules, while matching uses only enabledRules, a subset of them, so
        // the increment below always finds an existing key.
        foreach (var rule in rules)
        {
            result[rule.RuleId] = 0;
        }

        // Loops message-first then rule-first, so each message's text is tested against every
        // enabled regex; the message id is not needed for counting.
        foreach (var (_, declaredText) in messages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(declaredText))
            {
                continue;
            }

            foreach (var (rule, regex) in enabledRules)
            {
                // A timeout affects only this one message-rule pair; other rules still test the
                // same message and the count simply omits it.
                try
                {
                    if (regex.IsMatch(declaredText))
                    {
                        result[rule.RuleId]++;
                    }
                }
                catch (RegexMatchTimeoutException)
                {
                    // ReDoS suspect or pathological input — skip this message for this rule.
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The view's rules, its enabled rules with their patterns built, and the stored content of the
    /// chat: what hit counting and resolve both match, so they cannot disagree.
    /// </summary>
    internal async Task<(IReadOnlyList<RedactionRuleRow> Rules, List<(RedactionRuleRow Rule, Regex Regex)> EnabledRules, IReadOnlyList<(string MessageId, string BodyText)> Messages)> ReadRuleMatchingAsync(
        string viewId,
        string deviceUdid,
        string chatId,
        CancellationToken cancellationToken)
    {
        // Rule filtering repeats the one in CountRuleHitsAsync: disabled rules, empty patterns and
        // patterns Build returns null for are all left out of EnabledRules but kept in Rules.
        var rules = await _repository.ListRulesAsync(viewId, cancellationToken).ConfigureAwait(false);

        var enabledRules = new List<(RedactionRuleRow Rule, Regex Regex)>();
        foreach (var rule in rules)
        {
            if (!rule.Enabled || string.IsNullOrEmpty(rule.Pattern))
            {
                continue;
            }

            var regex = RedactionRuleRegexFactory.Build(rule.Pattern, rule.WholeWord, rule.CaseInsensitive, _logger);
            if (regex is not null)
            {
                enabledRules.Add((rule, regex));
            }
        }

        // Returning here skips creating a scope and reading the chat. A null scope factory always
        // gives no content, so all-zero counts.
        if (enabledRules.Count == 0 || _scopeFactory is null)
        {
            return (rules, enabledRules, Array.Empty<(string, string)>());
        }

        IReadOnlyList<(string MessageId, string BodyText)> messages;
        // A fresh async scope lets the scoped message repository be resolved here and disposed
        // when the block ends, independent of this service's own lifetime.
        var scope = _scopeFactory.CreateAsyncScope();
        await using (scope.ConfigureAwait(false))
        {
            // GetRequiredService throws if no IMessageQueryRepository is registered, so such a
            // failure surfaces only when at least one rule is enabled.
            var messageQuery = scope.ServiceProvider.GetRequiredService<IMessageQueryRepository>();
            messages = await messageQuery.GetMessageContentForChatAsync(deviceUdid, chatId, cancellationToken)
                .ConfigureAwait(false);
        }

        return (rules, enabledRules, messages);
    }

    [LogException(nameof(viewId), nameof(ruleId))]
    public async Task<IReadOnlyList<string>> ListRuleHitMessagesAsync(
        string viewId,
        string ruleId,
        IReadOnlyCollection<AutoRedactScannableMessage> messages,
        CancellationToken cancellationToken = default)
    {
        ValidateId(viewId, nameof(viewId));
        ValidateId(ruleId, nameof(ruleId));
        ArgumentNullException.ThrowIfNull(messages);
        var rule = await _repository.GetRuleByIdAsync(ruleId, cancellationToken).ConfigureAwait(false);
        // A rule belonging to another view is treated like a missing one, returning an empty list
        // instead of throwing.
        if (rule is null || !string.Equals(rule.ViewId, viewId, StringComparison.Ordinal))
        {
            return Array.Empty<string>();
        }

        if (!rule.Enabled || string.IsNullOrEmpty(rule.Pattern))
        {
            return Array.Empty<string>();
        }

        var regex = RedactionRuleRegexFactory.Build(
            rule.Pattern,
            rule.WholeWord,
            rule.CaseInsensitive,
            _logger);

        if (regex is null)
        {
            return Array.Empty<string>();
        }

        // Ids are collected in the caller's message order, one per matching message.
        var hitIds = new List<string>();
        foreach (var message in messages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (RedactionRuleRegexFactory.MessageMatchesRule(regex, message))
            {
                hitIds.Add(message.MessageId);
            }
        }

        return hitIds;
    }

    /// <summary>
    /// Internal so other code in the assembly can map repository rows to the same domain shape.
    /// </summary>
    internal static RedactionRule ToDomain(RedactionRuleRow row) => new(
        row.RuleId,
        row.ViewId,
        row.Pattern,
        row.WholeWord,
        row.CaseInsensitive,
        row.Enabled,
        row.CreatedAt,
        row.UpdatedAt);

    private static RedactionRuleException ToDomainException(RedactionRuleExceptionRow row) => new(
        row.ExceptionId,
        row.RuleId,
        row.MessageId,
        row.SpanStart,
        row.SpanEnd);

    /// <summary>
    /// Rejects null, empty and whitespace-only ids alike with an ArgumentException naming the
    /// parameter.
    /// </summary>
    private static void ValidateId(string id, string paramName)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException($"{paramName} cannot be null or whitespace.", paramName);
        }
    }

    /// <summary>
    /// Takes a view id and an optional chat id; every call in this class passes a null chat id.
    /// </summary>
    internal delegate Task BroadcastDelegate(string viewId, string? chatId, CancellationToken ct);
}
