using Microsoft.Data.Sqlite;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Builds chat metadata from the iOS chat database; handleContacts must already come from the
/// contact extraction, so contacts run before chats.
/// </summary>
public interface IChatExtractor
{
    /// <summary>
    /// Extract chats from iOS ChatStorage.sqlite
    /// </summary>
    /// <param name="iosDb">Connection to iOS ChatStorage.sqlite</param>
    /// <param name="handleContacts">Contact lookup dictionary from ContactExtractor</param>
    /// <param name="since">Only chats with iOS messages on/after this UTC instant (null = all).</param>
    /// <returns>Collection of chats extracted from iOS</returns>
    /// <param name="cancellationToken"></param>
    Task<IEnumerable<ChatMetadata>> ExtractChatsAsync(
        SqliteConnection iosDb,
        Dictionary<long, Contact> handleContacts,
        DateTime? since = null,
        CancellationToken cancellationToken = default);
}
