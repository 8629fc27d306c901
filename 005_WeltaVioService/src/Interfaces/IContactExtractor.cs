using Microsoft.Data.Sqlite;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Reads contacts through the caller's WeltaVio connection; pass the transaction when the database
/// is attached inside one.
/// </summary>
public interface IContactExtractor
{
    /// <summary>
    /// Extract contacts and their identifiers from iOS AddressBook and WeltaVio's ChatStorage.
    /// </summary>
    /// <param name="WeltaVioDb">Connection to WeltaVio.sqlite</param>
    /// <param name="transaction">Optional transaction with WeltaVio database attached</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Collection of contacts extracted and unique identifiers discovered</returns>
    Task<ContactExtractionResult> ExtractContactsAsync(
        SqliteConnection WeltaVioDb,
        SqliteTransaction? transaction = null,
        CancellationToken cancellationToken = default);
}
