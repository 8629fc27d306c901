/*
 * Manages the stored auto-redact patterns and their use against chat messages. Patterns are
 * encrypted before they reach the repository and decrypted on the way out. Every add, update,
 * remove or reset is followed by a broadcast of the current pattern count for the served device.
 * Scanning hands the stored rows and the caller's messages to the scanner. The unsettled-match
 * query first drops patterns already applied or dismissed in that chat. Applying and dismissing go
 * to the applier, which shares this service's repository, broadcaster, context accessor and
 * logger. Every lookup re-reads the full pattern list from the repository; nothing is cached here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.Models.Redaction;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Redaction;

/// <summary>
/// Daemon implementation of <see cref="IAutoRedactService"/>. Owns the manager's encrypt/decrypt/CRUD,
/// the per-chat scan/match flow, and the apply/dismiss flow for pending auto-redacts. Scanning of
/// messages is delegated to <see cref="AutoRedactScanner"/>, and applying or dismissing an
/// auto-redact for a chat is delegated to <see cref="AutoRedactApplier"/>.
/// </summary>
public sealed class AutoRedactService : IAutoRedactService
{
    private readonly IRedactionRepository _repository;
    private readonly IRedactionEventBroadcaster _broadcaster;
    /// <summary>
    /// Optional; when it is null, or any link down to the device is null, CurrentDeviceUdid is an
    /// empty string and broadcasts still go out with it.
    /// </summary>
    private readonly IDeviceContextAccessor? _contextAccessor;
    private readonly ILogger<AutoRedactService> _logger;
    private readonly AutoRedactScanner _scanner;
    private readonly AutoRedactApplier _applier;

    public AutoRedactService(
        IRedactionRepository repository,
        IRedactionViewService viewService,
        IRedactionEventBroadcaster broadcaster,
        ILogger<AutoRedactService> logger,
        IDeviceContextAccessor? contextAccessor = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _broadcaster = broadcaster ?? throw new ArgumentNullException(nameof(broadcaster));
        _contextAccessor = contextAccessor;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Wraps the service's own logger, so the applier's entries are written under this
        // service's logger category rather than a separate one.
        var applierLogger = new ForwardingLogger<AutoRedactApplier>(logger);
        _scanner = new AutoRedactScanner();
        _applier = new AutoRedactApplier(repository, viewService, broadcaster, contextAccessor,
            applierLogger);
    }

    /// <summary>
    /// Returns the device UDID the daemon is currently serving. Empty when no device context is configured.
    /// </summary>
    private string CurrentDeviceUdid => _contextAccessor?.Current?.Device?.Udid ?? string.Empty;

    /// <inheritdoc />
    [LogException(SuccessMessage = "Listed auto-redact strings")]
    public async Task<IReadOnlyList<AutoRedactString>> ListAsync(CancellationToken cancellationToken = default)
    {
        // Rows come back in repository order, and each is decrypted individually by DecryptRow.
        var rows = await _repository.ListAutoRedactsAsync(cancellationToken).ConfigureAwait(false);
        var result = new List<AutoRedactString>(rows.Count);
        foreach (var row in rows)
            result.Add(DecryptRow(row));
        return result;
    }

    /// <inheritdoc />
    [LogException]
    public async Task<AutoRedactString> AddAsync(string plaintextPattern, bool wholeWord, bool caseInsensitive,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before encryption, so an empty pattern never reaches the repository. A
        // whitespace-only pattern passes here, unlike ids.
        ValidatePlaintextPattern(plaintextPattern);
        var encrypted = AutoRedactEncryption.Encrypt(plaintextPattern);
        var stringId = Guid.NewGuid().ToString();
        var now = DateTime.UtcNow;
        var row = new AutoRedactStringRow(stringId, encrypted, wholeWord, caseInsensitive, now);
        await _repository.InsertAutoRedactAsync(row, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Added auto-redact string {StringId}", stringId);
        // The count is taken after the insert by re-listing all rows, so the broadcast total
        // includes the new row.
        var total = await GetTotalCountAsync(cancellationToken).ConfigureAwait(false);
        await _broadcaster.BroadcastAutoRedactListChangedAsync(CurrentDeviceUdid, total, cancellationToken)
            .ConfigureAwait(false);
        // Built from the caller's plaintext and the same timestamp stored in the row, so no
        // decrypt round-trip is needed.
        return new AutoRedactString(stringId, plaintextPattern, wholeWord, caseInsensitive, now);
    }

    /// <inheritdoc />
    [LogException(nameof(stringId), SuccessMessage = "Updated auto-redact string {stringId}")]
    public async Task UpdateAutoRedactAsync(string stringId, string plaintextPattern, bool wholeWord,
        bool caseInsensitive, CancellationToken cancellationToken = default)
    {
        ValidateId(stringId, nameof(stringId));
        ValidatePlaintextPattern(plaintextPattern);
        // A missing id fails with InvalidOperationException before anything is encrypted or
        // written.
        var existing = await GetRowAsync(stringId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Auto-redact string {stringId} does not exist.");
        var encrypted = AutoRedactEncryption.Encrypt(plaintextPattern);
        // The record copy keeps StringId and CreatedAt from the stored row and replaces only the
        // ciphertext and the two matching flags.
        var updated = existing with
        {
            EncryptedPattern = encrypted,
            WholeWord = wholeWord,
            CaseInsensitive = caseInsensitive
        };
        await _repository.UpdateAutoRedactAsync(updated, cancellationToken).ConfigureAwait(false);
        var total = await GetTotalCountAsync(cancellationToken).ConfigureAwait(false);
        await _broadcaster.BroadcastAutoRedactListChangedAsync(CurrentDeviceUdid, total, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    [LogException(nameof(stringId), SuccessMessage = "Removed auto-redact string {stringId}")]
    public async Task RemoveAsync(string stringId, CancellationToken cancellationToken = default)
    {
        ValidateId(stringId, nameof(stringId));
        // No existence check is made; the count is re-read and broadcast whether or not a row was
        // removed.
        await _repository.DeleteAutoRedactAsync(stringId, cancellationToken).ConfigureAwait(false);
        var total = await GetTotalCountAsync(cancellationToken).ConfigureAwait(false);
        await _broadcaster.BroadcastAutoRedactListChangedAsync(CurrentDeviceUdid, total, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    [LogException(SuccessMessage = "Reset all auto-redact strings")]
    public async Task ResetAllAsync(CancellationToken cancellationToken = default)
    {
        await _repository.DeleteAllAutoRedactsAsync(cancellationToken).ConfigureAwait(false);
        // The total is known to be zero after deleting everything, so it is sent without
        // re-listing.
        await _broadcaster.BroadcastAutoRedactListChangedAsync(CurrentDeviceUdid, 0, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    [LogException(nameof(chatId))]
    public async Task<IReadOnlyList<AutoRedactMatch>> FindAutoRedactMatchesInChatAsync(
        string chatId,
        IReadOnlyCollection<AutoRedactScannableMessage> messages,
        CancellationToken cancellationToken = default)
    {
        ValidateId(chatId, nameof(chatId));
        ArgumentNullException.ThrowIfNull(messages);
        cancellationToken.ThrowIfCancellationRequested();

        // Returns before any repository call when there is nothing to scan.
        if (messages.Count == 0)
            return Array.Empty<AutoRedactMatch>();

        var rows = await _repository.ListAutoRedactsAsync(cancellationToken).ConfigureAwait(false);
        if (rows.Count == 0)
            return Array.Empty<AutoRedactMatch>();

        var matches = new List<AutoRedactMatch>();
        // The scanner appends into the supplied list, so the list starts empty for each call.
        _scanner.ScanMessages(rows, messages, matches, cancellationToken);
        return matches;
    }

    /// <inheritdoc />
    [LogException(nameof(chatId))]
    public async Task<IReadOnlyList<UnsettledAutoRedactMatch>> GetUnsettledMatchesForChatAsync(
        string chatId,
        IReadOnlyCollection<AutoRedactScannableMessage> messages,
        CancellationToken cancellationToken = default)
    {
        ValidateId(chatId, nameof(chatId));
        ArgumentNullException.ThrowIfNull(messages);
        cancellationToken.ThrowIfCancellationRequested();

        var rows = await _repository.ListAutoRedactsAsync(cancellationToken).ConfigureAwait(false);
        // Unlike FindAutoRedactMatchesInChatAsync, the patterns are listed before the
        // empty-messages check, so an empty message set still costs one repository read.
        if (rows.Count == 0 || messages.Count == 0)
            return Array.Empty<UnsettledAutoRedactMatch>();

        var applied = await _repository.ListAutoRedactAppliedForChatAsync(chatId, cancellationToken)
            .ConfigureAwait(false);
        var dismissals = await _repository.ListAutoRedactDismissalsForChatAsync(chatId, cancellationToken)
            .ConfigureAwait(false);

        // Applied and dismissed ids share one set, so a pattern that is both applied and dismissed
        // appears once and is excluded once.
        var settledIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var record in applied)
            settledIds.Add(record.StringId);
        foreach (var record in dismissals)
            settledIds.Add(record.StringId);

        // For example, with stored patterns A, B, C, where A is applied and C dismissed in this
        // chat, only B is scanned.
        var unsettled = rows.Where(r => !settledIds.Contains(r.StringId)).ToList();
        if (unsettled.Count == 0)
            return Array.Empty<UnsettledAutoRedactMatch>();

        var matches = new List<AutoRedactMatch>();
        _scanner.ScanMessages(unsettled, messages, matches, cancellationToken);
        // Turns the flat match list into per-pattern totals, e.g. matches for A, A, B give A=2 and
        // B=1.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var match in matches)
            counts[match.StringId] = counts.GetValueOrDefault(match.StringId) + 1;

        var result = new List<UnsettledAutoRedactMatch>();
        // Walking the unsettled rows rather than the dictionary keeps repository order. Patterns
        // with no match are left out without being decrypted.
        foreach (var row in unsettled)
        {
            if (!counts.TryGetValue(row.StringId, out var count) || count == 0)
                continue;
            var plaintext = AutoRedactEncryption.Decrypt(row.EncryptedPattern);
            result.Add(new UnsettledAutoRedactMatch(row.StringId, plaintext, row.WholeWord, row.CaseInsensitive,
                count));
        }
        return result;
    }

    /// <inheritdoc />
    public async Task ApplyAutoRedactToChatAsync(string chatId, string stringId, CancellationToken cancellationToken = default)
    {
        ValidateId(chatId, nameof(chatId));
        ValidateId(stringId, nameof(stringId));
        var row = await GetRowAsync(stringId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Auto-redact string {stringId} does not exist.");
        // The already-fetched row is passed along with its id, so the applier receives the stored
        // pattern and flags without another lookup.
        await _applier.ApplyAutoRedactToChatAsync(chatId, stringId, row, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task DismissAutoRedactForChatAsync(string chatId, string stringId,
        CancellationToken cancellationToken = default)
    {
        ValidateId(chatId, nameof(chatId));
        ValidateId(stringId, nameof(stringId));
        // Unlike apply, there is no check that the pattern exists. Because this method is not
        // async, invalid ids throw directly to the caller instead of through the returned task.
        return _applier.DismissAutoRedactForChatAsync(chatId, stringId, cancellationToken);
    }

    /// <inheritdoc />
    [LogException(nameof(chatId))]
    public async Task<IReadOnlyList<AutoRedactString>> ListAppliedAutoRedactsForChatAsync(string chatId,
        CancellationToken cancellationToken = default)
    {
        ValidateId(chatId, nameof(chatId));
        var applied = await _repository.ListAutoRedactAppliedForChatAsync(chatId, cancellationToken)
            .ConfigureAwait(false);
        // Returns without reading the pattern list when nothing has been applied to the chat.
        if (applied.Count == 0)
            return Array.Empty<AutoRedactString>();

        var rows = await _repository.ListAutoRedactsAsync(cancellationToken).ConfigureAwait(false);
        // ToDictionary throws if two rows share a StringId, so ids are expected to be unique.
        var byId = rows.ToDictionary(r => r.StringId, StringComparer.Ordinal);
        var result = new List<AutoRedactString>(applied.Count);
        foreach (var record in applied)
        {
            // Applied records whose pattern has since been removed are skipped; output order
            // follows the applied records, not the pattern list.
            if (!byId.TryGetValue(record.StringId, out var row))
                continue;
            result.Add(DecryptRow(row));
        }
        return result;
    }

    /// <summary>
    /// Reads every row and searches linearly with a case-sensitive ordinal comparison; returns null
    /// when no row has the id.
    /// </summary>
    private async Task<AutoRedactStringRow?> GetRowAsync(string stringId, CancellationToken cancellationToken)
    {
        var rows = await _repository.ListAutoRedactsAsync(cancellationToken).ConfigureAwait(false);
        return rows.FirstOrDefault(r => string.Equals(r.StringId, stringId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Counts by listing every row; used only to fill the list-changed broadcast.
    /// </summary>
    private async Task<int> GetTotalCountAsync(CancellationToken cancellationToken)
    {
        var rows = await _repository.ListAutoRedactsAsync(cancellationToken).ConfigureAwait(false);
        return rows.Count;
    }

    /// <summary>Decrypts the ciphertext into the plaintext-shaped <see cref="AutoRedactString"/> carried to clients.</summary>
    private static AutoRedactString DecryptRow(AutoRedactStringRow row)
    {
        var plaintext = AutoRedactEncryption.Decrypt(row.EncryptedPattern);
        return new AutoRedactString(row.StringId, plaintext, row.WholeWord, row.CaseInsensitive, row.CreatedAt);
    }

    private static void ValidatePlaintextPattern(string plaintext)
    {
        // Only null and empty are rejected, so patterns made of spaces are accepted.
        if (string.IsNullOrEmpty(plaintext))
            throw new ArgumentException("Plaintext pattern cannot be null or empty.", nameof(plaintext));
    }

    private static void ValidateId(string id, string paramName)
    {
        // Ids are stricter than patterns: whitespace-only ids are rejected too.
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException($"{paramName} cannot be null or whitespace.", paramName);
    }

    /// <summary>
    /// Satisfies the applier's typed logger parameter with a wrapper that passes every call
    /// unchanged to the inner logger, so scopes, level checks and entries all land on the service's
    /// logger.
    /// </summary>
    private sealed class ForwardingLogger<T> : ILogger<T>, ILogger
    {
        private readonly ILogger _inner;

        public ForwardingLogger(ILogger inner) => _inner = inner;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => _inner.BeginScope(state);
        public bool IsEnabled(LogLevel logLevel) => _inner.IsEnabled(logLevel);
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
            => _inner.Log(logLevel, eventId, state, exception, formatter);
    }
}
