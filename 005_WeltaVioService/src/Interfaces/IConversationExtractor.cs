using Microsoft.Data.Sqlite;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Builds conversation metadata from the iOS chat database; the caller owns and disposes the
/// connection.
/// </summary>
public interface IConversationExtractor
{
    /// <summary>
    /// Extract conversation metadata from iOS ChatStorage.sqlite
    /// Caller creates SqliteConnection, this method uses it
    /// </summary>
    /// <param name="iosDb">Connection to iOS ChatStorage.sqlite</param>
    /// <returns>Collection of conversations extracted from iOS</returns>
    /// <param name="cancellationToken"></param>
    Task<IEnumerable<Conversation>> ExtractConversationsAsync(
        SqliteConnection iosDb,
        CancellationToken cancellationToken = default);
}
