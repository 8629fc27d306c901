using Microsoft.Data.Sqlite;
using WeltaVio.Service.Extraction;

namespace WeltaVio.Service.Interfaces;

// Writes per-message integrity records to the WeltaVio integrity table,
// using the records MessageExtractor accumulated during extraction.
public interface IIntegrityWriter
{
    /// <summary>
    /// Writes integrity records. iosSourceCountsByChatId is the source message total per chat in iOS, so chats whose messages produced no record still report their full total.
    /// </summary>
    Task WriteAsync(
        SqliteConnection connection,
        IReadOnlyList<MessageIntegrityRecord> records,
        IReadOnlyDictionary<string, long> iosSourceCountsByChatId,
        CancellationToken cancellationToken);
}
