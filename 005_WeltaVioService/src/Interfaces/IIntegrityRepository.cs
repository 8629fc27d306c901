using WeltaVio.Core.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Read side of chat and message integrity: per-chat status, per-message details, unresolved
/// attributed bodies and the count of chats with failures.
/// </summary>
public interface IIntegrityRepository
{
    /// <summary>
    /// Gets integrity status for a specific chat
    /// </summary>
    Task<ChatIntegrity?> GetChatIntegrityAsync(
        string chatId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Gets integrity status for all chats, optionally filtered by status
    /// </summary>
    Task<IReadOnlyList<ChatIntegrity>> GetAllChatIntegrityAsync(
        IntegrityStatus? filter,
        CancellationToken cancellationToken);

    /// <summary>
    /// Gets message-level integrity details for a chat
    /// </summary>
    Task<IReadOnlyList<MessageIntegrity>> GetMessageIntegrityForChatAsync(
        string chatId,
        bool includeEmpty = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the chat ID for a message
    /// </summary>
    Task<string?> GetChatIdForMessageAsync(
        string messageId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Gets the first unresolved message ID in a chat.
    /// </summary>
    Task<string?> GetFirstUnresolvedMessageIdAsync(
        string chatId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Gets messages with unresolved AttributedBody
    /// </summary>
    Task<IReadOnlyList<MessageIntegrityWithBody>> GetUnresolvedAttributedBodiesAsync(
        string chatId,
        string messageId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Gets total count of chats with failures
    /// </summary>
    Task<int> GetTotalChatsWithFailuresAsync(
        CancellationToken cancellationToken);
}
