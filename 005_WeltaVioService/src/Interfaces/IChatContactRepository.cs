using WeltaVio.Service.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Repository for chat-contact junction table operations
/// </summary>
public interface IChatContactRepository
{
    /// <summary>
    /// Bulk insert chat-contact associations using Dapper
    /// Uses INSERT OR IGNORE to handle duplicates gracefully
    /// </summary>
    /// <param name="udid"></param>
    /// <param name="chatContacts">Chat-contact associations to insert</param>
    /// <returns>Number of rows successfully inserted</returns>
    Task<int> BulkInsertAsync(string udid, IEnumerable<WeltaVio.Core.Models.ChatContact> chatContacts);

    /// <summary>
    /// Get all contacts participating in a specific chat
    /// </summary>
    /// <param name="udid"></param>
    /// <param name="chatId">Chat ID</param>
    /// <returns>Collection of contacts in the chat</returns>
    Task<IEnumerable<Contact>> GetContactsForChatAsync(string udid, string chatId);

    /// <summary>
    /// The contact id whose photo serves as the avatar of the chat identified by <paramref name="chatId"/>, or null when there is none.
    /// </summary>
    Task<string?> GetPhotoContactIdForChatAsync(string udid, string chatId, CancellationToken cancellationToken = default);
}
