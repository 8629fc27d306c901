/*
 * Records per-chat auto-redaction decisions and tells listeners that a chat's matches have
 * changed. Applying decrypts the stored pattern and records that the string was applied to the
 * chat. It then makes sure the chat has a default view and copies the pattern as a new enabled
 * rule into every non-archived view. Dismissing only records a chat-local dismissal. Both paths
 * end with the same broadcast, tagged with the current device identifier.
 */
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.Models.Redaction;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Redaction;

/// <summary>
/// Applies and dismisses auto-redaction strings on a per-chat basis.
/// Per-chat apply inserts the rule into every existing logical view of the chat;
/// per-chat dismiss records a chat-local suppression.
/// </summary>
internal sealed class AutoRedactApplier
{
    private readonly IRedactionRepository _repository;
    private readonly IRedactionViewService _viewService;
    private readonly IRedactionEventBroadcaster _broadcaster;
    /// <summary>
    /// Nullable and not null-checked in the constructor, unlike the other dependencies, so
    /// CurrentDeviceUdid has to tolerate its absence.
    /// </summary>
    private readonly IDeviceContextAccessor? _contextAccessor;
    private readonly ILogger<AutoRedactApplier> _logger;

    public AutoRedactApplier(
        IRedactionRepository repository,
        IRedactionViewService viewService,
        IRedactionEventBroadcaster broadcaster,
        IDeviceContextAccessor contextAccessor,
        ILogger<AutoRedactApplier> logger)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _viewService = viewService ?? throw new ArgumentNullException(nameof(viewService));
        _broadcaster = broadcaster ?? throw new ArgumentNullException(nameof(broadcaster));
        _contextAccessor = contextAccessor;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Each step is null-conditional, so a missing accessor, context or device yields an empty
    /// identifier instead of throwing.
    /// </summary>
    private string CurrentDeviceUdid => _contextAccessor?.Current?.Device?.Udid ?? string.Empty;

    [LogException<AutoRedactApplier>(["chatId", "stringId"], SuccessMessage = "Applied auto-redact {stringId} to chat {chatId}")]
    public async Task ApplyAutoRedactToChatAsync(string chatId, string stringId, AutoRedactStringRow row, CancellationToken cancellationToken = default)
    {
        // Decryption runs first, so a ciphertext that ProtectedData cannot unprotect throws before
        // any applied record or rule is written.
        string plaintext = AutoRedactEncryption.Decrypt(row.EncryptedPattern);

        await _repository.InsertAutoRedactAppliedAsync(chatId, stringId, DateTime.UtcNow, cancellationToken).ConfigureAwait(false);

        // Called before listing, so a chat that has no views yet has one to receive the rule.
        await _viewService.EnsureDefaultViewAsync(chatId, cancellationToken).ConfigureAwait(false);
        // Archived views are excluded and get no copy of the rule.
        IReadOnlyList<RedactionView> views = await _viewService.ListViewsAsync(chatId, includeArchived: false, cancellationToken).ConfigureAwait(false);

        // One timestamp is shared by every rule in this call, for CreatedAt and the final
        // positional value; the applied record above took its own DateTime.UtcNow.
        DateTime now = DateTime.UtcNow;
        foreach (RedactionView view in views)
        {
            // Each view gets its own row with a fresh GUID rule id, and the pattern is stored here
            // as decrypted plaintext.
            RedactionRuleRow ruleRow = new(
                RuleId: Guid.NewGuid().ToString(),
                ViewId: view.ViewId,
                Pattern: plaintext,
                WholeWord: row.WholeWord,
                CaseInsensitive: row.CaseInsensitive,
                Enabled: true,
                CreatedAt: now,
                now);

            await _repository.InsertRuleAsync(ruleRow, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Injected applied auto-redact {StringId} into view {ViewId} (rule {RuleId})", stringId, view.ViewId, ruleRow.RuleId);
        }

        // Sent only after every insert completes; an exception from any insert skips the
        // broadcast.
        await _broadcaster.BroadcastAutoRedactMatchesChangedAsync(CurrentDeviceUdid, chatId, cancellationToken).ConfigureAwait(false);
    }

    [LogException<AutoRedactApplier>(["chatId", "stringId"], SuccessMessage = "Dismissed auto-redact {stringId} for chat {chatId}")]
    public async Task DismissAutoRedactForChatAsync(string chatId, string stringId, CancellationToken cancellationToken = default)
    {
        // Only the dismissal is recorded; rules that an earlier apply injected into the chat's
        // views are left untouched here.
        await _repository.InsertChatDismissalAsync(chatId, stringId, DateTime.UtcNow, cancellationToken).ConfigureAwait(false);

        await _broadcaster.BroadcastAutoRedactMatchesChangedAsync(CurrentDeviceUdid, chatId, cancellationToken).ConfigureAwait(false);
    }
}
