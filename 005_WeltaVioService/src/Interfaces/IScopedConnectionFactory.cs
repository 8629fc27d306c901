using Microsoft.Data.Sqlite;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Scoped subset of the connection factory.
/// </summary>
public interface IScopedConnectionFactory
{
    /// <summary>
    /// Connection for the given database path, shared per path.
    /// </summary>
    Task<SqliteConnection> GetConnectionAsync(string databasePath);

    /// <summary>
    /// Closes the connection held for that path.
    /// </summary>
    Task CloseConnectionAsync(string databasePath);

    /// <summary>
    /// Acquires the per-database connection lock; dispose the result to release it.
    /// </summary>
    Task<IAsyncDisposable> AcquireConnectionLockAsync(string databasePath, CancellationToken cancellationToken);
}
