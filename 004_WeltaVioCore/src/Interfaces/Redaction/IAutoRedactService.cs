using WeltaVio.Core.Models.Redaction;

namespace WeltaVio.Core.Interfaces.Redaction;

/// <summary>
/// Owns the global auto-redact string vocabulary plus the per-chat
/// application state and per-chat dismissal state. One surface for
/// every layer (Data, UI) that needs to scan, mutate, or query matches.
/// The application-half is mirrored into the caller's active redaction
/// view; dismissals are not — they always live in the chats table.
/// Pure CRUD/read — passing scan inputs explicitly keeps Core
/// independent of UI types.
/// </summary>
public interface IAutoRedactService
{
    /// <summary>Returns every auto-redact string ordered in apply precedence (predefined first, then custom by SortOrder ASC then CreatedAt ASC).</summary>
    Task<IReadOnlyList<AutoRedactString>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>Appends a custom auto-redact with the next sort order; raises <c>AutoRedactListChanged</c> on success.</summary>
    Task<AutoRedactString> AddAsync(string plaintextPattern, bool wholeWord, bool caseInsensitive, CancellationToken cancellationToken = default);

    /// <summary>Updates a string's mutable fields and raises <c>AutoRedactListChanged</c>. Predefined entries can't be edited.</summary>
    Task UpdateAutoRedactAsync(string stringId, string plaintextPattern, bool wholeWord, bool caseInsensitive, CancellationToken cancellationToken = default);

    /// <summary>Hard-deletes a custom auto-redact and raises <c>AutoRedactListChanged</c>; the chat snapshot drops any application rows pointing at it.</summary>
    Task RemoveAsync(string stringId, CancellationToken cancellationToken = default);

    /// <summary>Wipes every custom row, clears dismissals, and restores the predefined vocabulary to its seed state.</summary>
    Task ResetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>Returns all match spans for every active vocabulary string over the union of body text and reply-quote surrogates.</summary>
    Task<IReadOnlyList<AutoRedactMatch>> FindAutoRedactMatchesInChatAsync(string chatId, IReadOnlyCollection<AutoRedactScannableMessage> messages, CancellationToken cancellationToken = default);

    /// <summary>Scoped scan for notification: matches with no chat snapshot row and not rejected by <c>redaction_chat_dismissals</c> — careless discards stay silent, deliberate ignores stay silent.</summary>
    Task<IReadOnlyList<UnsettledAutoRedactMatch>> GetUnsettledMatchesForChatAsync(string chatId, IReadOnlyCollection<AutoRedactScannableMessage> messages, CancellationToken cancellationToken = default);

    /// <summary>Writes a <c>redaction_auto_applied</c> row (idempotent), drops any dismissal for the same key, and raises <c>AutoRedactMatchesChanged</c>.</summary>
    Task ApplyAutoRedactToChatAsync(string chatId, string stringId, CancellationToken cancellationToken = default);

    /// <summary>Writes (or refreshes) a <c>redaction_chat_dismissals</c> row, drops any applied row with the same key, and raises <c>AutoRedactMatchesChanged</c>.</summary>
    Task DismissAutoRedactForChatAsync(string chatId, string stringId, CancellationToken cancellationToken = default);

    /// <summary>Reads applied vocabulary rows for a chat — combined with active custom regex hits, this is the chat's effective auto-redact set, and every export consumer resolves it per export.</summary>
    Task<IReadOnlyList<AutoRedactString>> ListAppliedAutoRedactsForChatAsync(string chatId, CancellationToken cancellationToken = default);
}
