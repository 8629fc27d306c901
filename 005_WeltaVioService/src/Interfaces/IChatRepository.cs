namespace WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;

/// <summary>
/// Repository for conversation data operations
/// </summary>
public interface IChatRepository
{
    /// <summary>
    ///     Bulk insert multiple conversations.
    ///     Uses INSERT OR IGNORE to handle duplicates gracefully.
    /// </summary>
    /// <param name="udid"></param>
    /// <param name="conversations">Conversations to insert</param>
    /// <returns>Number of rows successfully inserted</returns>
    Task<int> BulkInsertAsync(string udid, IEnumerable<Conversation> conversations);

    /// <summary>
    ///     Get conversation by ID
    /// </summary>
    /// <param name="udid"></param>
    /// <param name="chatId"> Conversation ID</param>
    /// <returns>Conversation with specified ID, or null if not found</returns>
    Task<Conversation?> GetByIdAsync(string udid, string chatId);

    /// <summary>
    /// Keyset paging: cursor is the date of the last chat seen (afterName its display name under
    /// "Alphabetic"), null for the first page; hasMore says whether another page follows.
    /// </summary>
    Task<(IEnumerable<Conversation> chats, bool hasMore)>
        GetPagedAsync(string udid, int pageSize = 50, DateTime? cursor = null, string sortOrder = "MostRecent", string? searchText = null, string? afterName = null);

    /// <summary>
    /// Closes the repository's held connection.
    /// </summary>
    Task CloseConnectionAsync();
}
