using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models.Dtos;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Read-side repository for chat list and message queries. Write-side CRUD for Message and Conversation entities lives on IMessageRepository and IChatRepository.
/// </summary>
public interface IMessageQueryRepository
{
    /// <summary>
    /// Chat list per request filters and ordering.
    /// </summary>
    Task<List<ChatDto>> GetChats(GetChatsRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// One chat, or null when not found.
    /// </summary>
    Task<ChatDto?> GetChatByIdAsync(GetChatByIdRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// A page of messages for one chat.
    /// </summary>
    Task<List<MessageData>> GetMessagesForChatAsync(GetMessagesRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Full-text message search results.
    /// </summary>
    Task<List<SearchResult>> SearchMessagesAsync(SearchMessagesRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Contacts matching the request.
    /// </summary>
    Task<List<ContactData>> SearchContactsAsync(SearchContactsRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Number of chats in the request's scope.
    /// </summary>
    Task<int> GetChatCountAsync(GetChatCountRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Earliest chat date in the scope of the count request, or null when there is none.
    /// </summary>
    Task<DateTime?> GetEarliestChatDateAsync(GetChatCountRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Message count for the chat in the messages request, for paging totals.
    /// </summary>
    Task<int> GetMessageCountForChatAsync(GetMessagesRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Attachments of a single message.
    /// </summary>
    Task<List<Attachment>> GetAttachmentsForMessageAsync(GetAttachmentsRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Attachments across a whole chat.
    /// </summary>
    Task<List<Attachment>> GetAttachmentsForChatAsync(GetAttachmentsForChatRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reaction details for the given parent messages, keyed by parent GUID.
    /// </summary>
    Task<IReadOnlyDictionary<string, IReadOnlyList<WeltaVio.Core.Models.ReactionDetail>>> GetReactionDetailsForMessagesAsync(
        IReadOnlyList<string> parentIosGuids,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reaction pills for the given messages, keyed by message.
    /// </summary>
    Task<IReadOnlyDictionary<string, IReadOnlyDictionary<string, byte[]>>> GetReactionPillsForMessagesAsync(
        IReadOnlyList<MessageData> messages,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Message content (MessageID, MessageContent) for one chat; with a window start, only messages from then on.
    /// </summary>
    Task<IReadOnlyList<(string MessageId, string BodyText)>> GetMessageContentForChatAsync(
        string deviceUdid,
        string chatId,
        CancellationToken cancellationToken = default,
        DateTime? windowStart = null);
}
