using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// One-shot probe of <c>PRAGMA table_info</c> for the active DB connection. Lets reads select
/// optional columns (currently <c>ReactionSenderSummary</c>) defensively — falling back to
/// <c>NULL</c> AS <c>alias</c> when the column is absent so legacy DBs and in-memory test stubs
/// don't blow up on a missing projector.
/// </summary>
/// <remarks>
/// <para>
/// The probe runs once per (database file, object) pair per process and is cached for the process
/// lifetime. The database file path is extracted from <c>SqliteConnection.DataSource</c>; if the
/// connection has no data source (in-memory test stubs) the probe runs on every call without
/// caching.
/// </para>
/// <para>
/// Call <see cref="Invalidate(string?)"/> after a schema change (or a backup restore into an existing
/// file) to force the next call to re-probe. Normal production flows can leave this untouched — the
/// schema is built at backup-parse time and doesn't change underneath a live CLI process.
/// </para>
/// </remarks>
internal static class MessageColumnAvailability
{
    internal const string ReactionSenderSummaryColumn = "ReactionSenderSummary";
    internal const string MessagesTable = "Messages";
    internal const string MessageDisplayView = "vw_MessageDisplay";
    internal const string MessageDisplayAllView = "vw_MessageDisplayAll";
    internal const string MessageSummaryView = "vw_MessageSummary";

    /// <summary>
    /// Returns the SELECT projection for <c>ReactionSenderSummary</c>:
    /// <c>"&lt;alias&gt;.ReactionSenderSummary"</c> when the column is present, otherwise
    /// <c>"NULL AS ReactionSenderSummary"</c>. The alias parameter lets the caller prefix
    /// columns to match their own query shape.
    /// </summary>
    internal static async Task<string> ReactionSenderSummaryProjectionAsync(
        SqliteConnection connection,
        string alias,
        string objectName)
    {
        // When the column is absent, the projection carries no alias prefix and yields a constant
        // NULL under the same column name, so readers can map ReactionSenderSummary either way.
        var hasColumn = await HasReactionSenderSummaryAsync(connection, objectName);
        return hasColumn
            ? $"{alias}.ReactionSenderSummary"
            : "NULL AS ReactionSenderSummary";
    }

    /// <summary>
    /// Returns <c>true</c> when the connection's <paramref name="objectName"/> exposes the
    /// <c>ReactionSenderSummary</c> column. Cached by <c>(database file, objectName)</c> for the
    /// lifetime of the process; <see cref="Invalidate"/> and <see cref="InvalidateAll"/> can force
    /// a re-probe after schema changes.
    /// </summary>
    internal static async Task<bool> HasReactionSenderSummaryAsync(
        SqliteConnection connection,
        string objectName)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrEmpty(objectName);

        var databasePath = connection.DataSource;
        if (string.IsNullOrEmpty(databasePath))
        {
            // In-memory test stub — no file to scope to, so probe without caching.
            return await ProbeAsync(connection, objectName);
        }

        // The NUL separator keeps path and object name apart in the key. For example, "a.db" with
        // "Messages" becomes "a.db\0Messages", and Invalidate matches on the "a.db\0" prefix.
        var key = $"{databasePath}\0{objectName}";
        if (HasReactionSenderSummaryByObject.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // Two concurrent first calls may both probe. That is harmless, because both write the same
        // result for the same key.
        var has = await ProbeAsync(connection, objectName);
        HasReactionSenderSummaryByObject[key] = has;
        return has;
    }

    /// <summary>
    /// Clears the cache entries for <paramref name="databasePath"/>; does nothing when
    /// <paramref name="databasePath"/> is null or empty. Useful after a backup restore or schema change so
    /// the next <see cref="HasReactionSenderSummaryAsync"/> call re-probes.
    /// </summary>
    internal static void Invalidate(string? databasePath)
    {
        if (string.IsNullOrEmpty(databasePath))
        {
            return;
        }

        // ConcurrentDictionary.Keys snapshot — safe to enumerate while another thread mutates.
        var prefix = databasePath + "\0";
        foreach (var key in HasReactionSenderSummaryByObject.Keys)
        {
            // The comparison ignores case to match the dictionary's comparer, so paths differing
            // only in case share and clear the same entries.
            if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                HasReactionSenderSummaryByObject.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// Clears the entire cache. Useful in tests that create fresh DBs per case.
    /// </summary>
    internal static void InvalidateAll() => HasReactionSenderSummaryByObject.Clear();

    /// <summary>
    /// Returns <c>true</c> when <paramref name="objectName"/> can be queried without raising,
    /// considering both table and view shapes (e.g. <c>SELECT 1 FROM name LIMIT 0</c> works
    /// for both — column-level metadata isn't needed for "is this queryable?").
    /// </summary>
    internal static async Task<bool> IsObjectQueryableAsync(
        SqliteConnection connection,
        string objectName)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrEmpty(objectName);

        using var command = connection.CreateCommand();
        // The name is quoted as an identifier, not bound as a parameter, because SQLite cannot
        // parameterize table names. LIMIT 0 checks that the object resolves without reading any
        // rows.
        command.CommandText = $"SELECT 1 FROM {QuoteIdentifier(objectName)} LIMIT 0;";
        try
        {
            await using var reader = await command.ExecuteReaderAsync();
            return true;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    private static async Task<bool> ProbeAsync(SqliteConnection connection, string objectName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info({QuoteIdentifier(objectName)});";

        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // PRAGMA table_info/view column layout: cid | name | type | notnull | dflt_value | pk
            var columnName = reader.GetString(1);
            if (string.Equals(columnName, ReactionSenderSummaryColumn, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string QuoteIdentifier(string identifier) =>
        "\"" + identifier.Replace("\"", "\"\"") + "\"";

    private static readonly ConcurrentDictionary<string, bool> HasReactionSenderSummaryByObject =
        new(StringComparer.OrdinalIgnoreCase);
}
