using Microsoft.Data.Sqlite;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Caller manages BEGIN/COMMIT/ROLLBACK; this service only runs DML against the supplied connection.
/// </summary>
public interface IPlaceholderContactService
{
    /// <summary>
    /// Runs inside the caller's open transaction; contactIdToIdentifier maps each contact id to the
    /// identifier its placeholder gets, with identifierPrefix applied.
    /// </summary>
    Task<PlaceholderCreationResult> CreateMissingPlaceholdersAsync(
        SqliteConnection db,
        List<string> contactIds,
        string placeholderDisplayName,
        string identifierPrefix,
        Dictionary<string, string> contactIdToIdentifier,
        CancellationToken cancellationToken);
}
