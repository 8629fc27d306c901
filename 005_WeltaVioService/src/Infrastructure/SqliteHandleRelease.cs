using Microsoft.Data.Sqlite;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Windows does not let a file be deleted while a process holds it open. Recovery must therefore be
/// able to release every pooled SQLite connection that might still reference a database
/// file before it attempts deletion.
/// </summary>
public static class SqliteHandleRelease
{
    /// <summary>
    /// Each mode, including unset, produces a different connection string and so a separate pool.
    /// </summary>
    private static readonly SqliteOpenMode?[] PooledOpenModes =
    [
        null,
        SqliteOpenMode.ReadWriteCreate,
        SqliteOpenMode.ReadWrite,
        SqliteOpenMode.ReadOnly
    ];

    private static readonly SqliteCacheMode?[] PooledCacheModes = [null, SqliteCacheMode.Shared];

    /// <summary>
    /// Releases pooled handles for the exact filesystem path across every connection-string shape it may have been opened with.
    /// </summary>
    public static void ForDatabaseFile(string databasePath)
    {
        // A blank path has no pool to clear and is ignored rather than thrown on.
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            return;
        }

        foreach (var openMode in PooledOpenModes)
        {
            foreach (var cacheMode in PooledCacheModes)
            {
                // Four open modes by two cache modes give eight strings, each cleared in turn.
                var builder = new SqliteConnectionStringBuilder { DataSource = databasePath };
                if (openMode.HasValue)
                {
                    builder.Mode = openMode.Value;
                }

                if (cacheMode.HasValue)
                {
                    builder.Cache = cacheMode.Value;
                }

                // A string built with other keywords or order than these eight is not matched and
                // its pool stays.
                ForConnectionString(builder.ToString());
            }
        }
    }

    /// <summary>
    /// Clears the connection pool keyed by the exact connection string used to obtain eligible connections.
    /// </summary>
    /// <remarks>
    /// The connection string must exactly match the string provided to Microsoft.Data.Sqlite when opening eligible connections.
    /// </remarks>
    public static void ForConnectionString(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return;
        }

        // The connection is never opened; it only identifies the pool to clear.
        using var connection = new SqliteConnection(connectionString);
        SqliteConnection.ClearPool(connection);
    }
}
