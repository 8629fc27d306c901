namespace WeltaVio.Service.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Dtos;
using WeltaVio.Service.Models;

/// <summary>
///     Repository for message data operations
/// </summary>
public interface IMessageRepository
{
    /// <summary>
    ///     Bulk insert multiple messages using Dapper's Execute with IEnumerable.
    ///     Uses INSERT OR IGNORE to handle duplicates gracefully.
    /// </summary>
    /// <param name="messages">Messages to insert</param>
    /// <returns>Number of rows successfully inserted</returns>
    Task<int> BulkInsertAsync(IEnumerable<Message> messages);

    /// <summary>
    ///     Bulk insert with detailed failure report.
    /// </summary>
    Task<BulkInsertResult> BulkInsertWithReportAsync(IEnumerable<Message> messages);

    /// <summary>
    ///     Get message by GUID
    /// </summary>
    /// <param name="messageGuid">Message GUID</param>
    /// <returns>Message or null if not found</returns>
    Task<Message?> GetByGuidAsync(string messageGuid);

    /// <summary>
    /// All stored message GUIDs.
    /// </summary>
    Task<IEnumerable<string>> GetAllMessageGuidsAsync();

    /// <summary>
    ///     Get all deleted message GUIDs
    /// </summary>
    /// <returns>Collection of message GUIDs that have been deleted</returns>
    Task<IEnumerable<string>> GetDeletedMessageGuidsAsync();

    /// <summary>
    ///     Flip IsDeleted flag to 1 for a message by GUID
    /// </summary>
    /// <param name="messageGuid">Message GUID to mark as deleted</param>
    /// <returns>True if message was updated, false if not found</returns>
    Task<bool> MarkAsDeletedAsync(string messageGuid);

    /// <summary>
    ///     Flip IsDeleted flag to 0 for a message by GUID (reverse of MarkAsDeleted)
    /// </summary>
    /// <param name="messageGuid">Message GUID to mark as restored</param>
    /// <returns>True if message was updated, false if not found</returns>
    Task<bool> MarkAsRestoredAsync(string messageGuid);

    /// <summary>
    ///     Get all messages for a specific chat by ChatId with optional date filter
    /// </summary>
    /// <param name="chatId">Chat ID to filter messages by</param>
    /// <param name="beforeDate">Optional filter to get messages before this timestamp (null = most recent)</param>
    /// <param name="pageSize">Maximum number of messages to return</param>
    /// <param name="filterFrom">Optional date filter: only return messages on/after this date</param>
    /// <param name="filterTo">Optional date filter: only return messages on/before this date</param>
    /// <param name="includeDeleted">Include soft-deleted messages. Default false.</param>
    /// <param name="includeUnsent">Include unsent messages. Default false.</param>
    /// <returns>Messages for the specified chat, ordered by timestamp descending</returns>
    Task<List<Message>> GetMessagesByConversationAsync(string chatId,
        DateTime? beforeDate,
        int pageSize,
        DateTime? filterFrom = null,
        DateTime? filterTo = null,
        bool includeDeleted = false,
        bool includeUnsent = false);

    /// <summary>
    /// Populate the per-message attachment count.
    /// </summary>
    Task<int> PopulateAttachmentCountAsync(string udid, CancellationToken cancellationToken);

    /// <summary>
    /// Populate the per-message attachment preview.
    /// </summary>
    Task<int> PopulateAttachmentPreviewAsync(string udid, CancellationToken cancellationToken);

    /// <summary>
    /// Aggregate reactions onto their parent messages.
    /// </summary>
    /// <returns>(reactionRows, stickerRows) affected.</returns>
    Task<(int reactionRows, int stickerRows)> AggregateReactionsAsync(string udid, CancellationToken cancellationToken);

    /// <summary>
    /// Aggregate poll votes onto their poll messages. Returns the number of rows affected.
    /// </summary>
    Task<int> AggregatePollsAsync(string udid, CancellationToken cancellationToken);

    /// <summary>
    /// Populate service_type from iOS
    /// </summary>
    Task<int> PopulateServiceTypeAsync(string udid, CancellationToken cancellationToken);

    /// <summary>
    /// Populate reply_preview field for replies by looking up the replied-to message's content
    /// </summary>
    Task<int> PopulateReplyPreviewAsync(string udid, CancellationToken cancellationToken);

    /// <summary>
    /// Stores either the local image path or a sentinel value, so the message drops out of the
    /// needing-image query and is not retried every run.
    /// </summary>
    Task UpdateLinkPreviewImageUrlAsync(string messageId, string localPathOrSentinel, CancellationToken cancellationToken);

    /// <summary>
    /// Messages whose link preview image has not been resolved yet, with their payload path.
    /// </summary>
    Task<List<(string MessageId, string PayloadPath)>> GetMessagesNeedingLinkPreviewImageAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Path of the plugin payload attachment for the message, or null when there is none.
    /// </summary>
    Task<string?> GetPluginPayloadAttachmentPathAsync(string messageId, CancellationToken cancellationToken);

    /// <summary>
    /// Counts messages in the chat older than <paramref name="cutoff"/>.
    /// </summary>
    Task<OlderMessagesTally> CountOlderMessagesAsync(string chatId, DateTime cutoff, CancellationToken cancellationToken = default);

    /// <summary>
    /// Up to <paramref name="maxPreview"/> previews of messages older than <paramref name="cutoff"/> that match <paramref name="searchTerm"/>.
    /// </summary>
    Task<IReadOnlyList<OlderMessagePreview>> SearchOlderMessagesPreviewAsync(
        string chatId,
        DateTime cutoff,
        string searchTerm,
        int maxPreview = 5,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Counts messages older than <paramref name="cutoff"/> that match <paramref name="searchTerm"/>.
    /// </summary>
    Task<int> CountOlderMatchesAsync(string chatId, DateTime cutoff, string searchTerm, CancellationToken cancellationToken = default);
}
