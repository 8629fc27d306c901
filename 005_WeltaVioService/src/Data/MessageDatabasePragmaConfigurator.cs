using Microsoft.Data.Sqlite;

namespace WeltaVio.Service.Data;

internal static class MessageDatabasePragmaConfigurator
{
    public static void Apply(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();

        // A negative cache_size is measured in KiB, so -65536 means 65536 KiB, or 64 MiB of page
        // cache. temp_store = MEMORY keeps temporary tables and indexes in memory.
        command.CommandText =
        """
        PRAGMA journal_mode = WAL;
        PRAGMA synchronous = NORMAL;
    
        PRAGMA cache_size = -65536;
        PRAGMA temp_store = MEMORY;
    """;

        command.ExecuteNonQuery();
    }

    public static async Task ApplyAsync(SqliteConnection connection)
    {
        await using var command = connection.CreateCommand();
        command.CommandText =
        """
        PRAGMA journal_mode = WAL;
        PRAGMA synchronous = NORMAL;
    
        PRAGMA cache_size = -65536;
        PRAGMA temp_store = MEMORY;
    """;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Applies only the per-connection PRAGMAs.
    /// journal_mode = WAL is excluded because it is a database-level setting.
    /// </summary>
    public static async Task ApplyConnectionScopedAsync(SqliteConnection connection)
    {
        await using var command = connection.CreateCommand();
        command.CommandText =
        """
        PRAGMA synchronous = NORMAL;
        PRAGMA cache_size = -65536;
        PRAGMA temp_store = MEMORY;
    """;
        await command.ExecuteNonQueryAsync();
    }
}
