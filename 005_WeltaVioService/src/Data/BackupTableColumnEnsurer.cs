#nullable enable

using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

using Microsoft.Data.Sqlite;

namespace WeltaVio.Service.Data;

/// <summary>
/// Best-effort forward-compatibility fix: after the schema creates the backup
/// statistics tables, ADD any column declared in the DDL that is missing from
/// the existing table. A row inserted against an old table (no new columns)
/// picks up the column DEFAULT (0/NULL), so the value reads back as zero rather
/// than throwing "no such column".
/// </summary>
internal static class BackupTableColumnEnsurer
{
    // The tables we keep consistent, paired with the exact DDL that creates
    // them. Reconciliation source of truth = the DDL text itself,
    // not a hand-maintained column list (which drifts).
    private static readonly (string Table, string Ddl)[] Tables =
    [
        ("Backups", """
            CREATE TABLE IF NOT EXISTS Backups (
                BackupId TEXT PRIMARY KEY NOT NULL,
                DeviceUdid TEXT NOT NULL,
                Medium INTEGER NOT NULL DEFAULT 0,
                StartTime TEXT NOT NULL,
                EndTime TEXT NOT NULL,
                Success INTEGER NOT NULL DEFAULT 0,
                BackupType INTEGER NOT NULL DEFAULT 0,
                ErrorMessage TEXT,
                BackupPath TEXT,
                BackupSizeBytes INTEGER NOT NULL DEFAULT 0,
                FilesBackedUp INTEGER NOT NULL DEFAULT 0,
                WasStorageOptimized INTEGER NOT NULL DEFAULT 0,
                UnoptimizedSizeBytes INTEGER NOT NULL DEFAULT 0,
                ActualSizeBytes INTEGER NOT NULL DEFAULT 0,
                MidBackupBytesSaved INTEGER NOT NULL DEFAULT 0,
                MidBackupFilesStubbed INTEGER NOT NULL DEFAULT 0,
                SweepBytesSaved INTEGER NOT NULL DEFAULT 0,
                SweepFilesStubbed INTEGER NOT NULL DEFAULT 0,
                HighWaterMarkBytes INTEGER NOT NULL DEFAULT 0,
                ExtractionDbSizeBytes INTEGER NOT NULL DEFAULT 0,
                RestingFootprintBytes INTEGER NOT NULL DEFAULT 0,
                MessageCount INTEGER NOT NULL DEFAULT 0,
                AttachmentCount INTEGER NOT NULL DEFAULT 0,
                PreparingDurationSeconds REAL,
                BackupThroughputBytesPerSec REAL,
                BytesReceived INTEGER NOT NULL DEFAULT 0,
                WireBytesReceived INTEGER NOT NULL DEFAULT 0,
                WireBytesWritten INTEGER NOT NULL DEFAULT 0,
                WireFilesReceived INTEGER NOT NULL DEFAULT 0,
                DomainBreakdownJson TEXT,
                CreatedAtUtc TEXT NOT NULL
            );
            """),
        ("BackupStateTimings", """
            CREATE TABLE IF NOT EXISTS BackupStateTimings (
                BackupStateTimingId INTEGER PRIMARY KEY AUTOINCREMENT,
                BackupId TEXT NOT NULL,
                StateName TEXT NOT NULL,
                OperationKind TEXT NOT NULL,
                DurationSeconds INTEGER NOT NULL DEFAULT 0,
                RowsProcessed INTEGER NULL,
                StartedAtUtc TEXT NULL,
                EndedAtUtc TEXT NULL,
                VisitCount INTEGER NOT NULL DEFAULT 1,
                Medium INTEGER NOT NULL DEFAULT 0,
                BackupType INTEGER NOT NULL DEFAULT 0,
                CreatedAtUtc TEXT NOT NULL,
                FOREIGN KEY (BackupId) REFERENCES Backups(BackupId) ON DELETE CASCADE
            );
            """),
    ];

    // A column declaration inside the CREATE TABLE body, e.g.
    //   "PreparingDurationSeconds                  REAL,".
    // Captures the name (group 1) and the definition (group 2) which begins at
    // the TYPE keyword (INTEGER/TEXT/REAL/BLOB/NUMERIC) — so a constraint line
    // (PRIMARY KEY (...), FOREIGN KEY (...)) never starts with one and is
    // skipped naturally.
    private static readonly Regex ColumnLine = new(
        @"^\s*(?<name>[A-Za-z_][A-Za-z0-9_]*)\s+(?<def>(?:INTEGER|TEXT|REAL|BLOB|NUMERIC)\b[^,]*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Lines starting with these keywords are table constraints, not columns, so they are dropped
    /// before the regex runs. The type check in ColumnLine is a second guard behind this list.
    /// </summary>
    private static readonly string[] NotColumns = ["PRIMARY", "FOREIGN", "UNIQUE", "CHECK", "CONSTRAINT"];

    /// <summary>
    /// Adds, never drops or alters: an existing column whose declaration differs from the DDL is
    /// left as it is. Missing tables are skipped, so the schema script must create them first for
    /// every column to be present.
    /// </summary>
    public static async Task EnsureAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        foreach (var (table, ddl) in Tables)
        {
            // Running ALTER TABLE against a missing table would throw, so missing tables are left
            // to the CREATE TABLE statement.
            if (!await TableExistsAsync(connection, table, cancellationToken).ConfigureAwait(false))
            {
                continue; // schema statement creates it with every column
            }

            // The name set is case-insensitive to match SQLite, so a column stored as "medium"
            // counts as present for the DDL's "Medium".
            var existing = await ReadColumnsAsync(connection, table, cancellationToken).ConfigureAwait(false);

            foreach (var (name, definition) in ParseColumns(ddl))
            {
                if (existing.Contains(name))
                {
                    continue;
                }

                using var alter = connection.CreateCommand();
                // Names come only from the fixed DDL above, never from input, so splicing them
                // into the SQL text is bounded by that list. Each added column keeps its DEFAULT,
                // so existing rows read back 0 or NULL.
                alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {name} {definition};";
                await alter.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Extracts column declarations from a CREATE TABLE body. Each column is one
    /// line starting with an identifier token; trailing commas are stripped.
    /// Constraint/comment lines and PRIMARY KEY (...) bodies are not columns and
    /// are skipped. Pure parsing, so it is unit-testable without a DB.
    /// </summary>
    internal static IEnumerable<(string Name, string Definition)> ParseColumns(string ddl)
    {
        // The parser depends on one column per line in the DDL; two declarations on one line would
        // only pick up the first.
        foreach (var raw in ddl.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }
            // Matched case-insensitively, so "primary key (...)" in any case is treated as a
            // constraint.
            if (NotColumns.Any(k => line.StartsWith(k, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var match = ColumnLine.Match(line);
            if (!match.Success)
            {
                continue;
            }

            var name = match.Groups["name"].Value;
            // def begins at the explicit TYPE (INTEGER/TEXT/REAL/BLOB/NUMERIC);
            // strip only the trailing comma / close-paren / semicolon delimiters.
            var def = match.Groups["def"].Value.Trim().TrimEnd(',', ')', ';').Trim();
            // BackupId and BackupStateTimingId end up here. Both exist whenever the table exists,
            // so skipping them loses nothing.
            if (def.Contains("PRIMARY KEY", StringComparison.OrdinalIgnoreCase))
            {
                continue; // a primary key column cannot be added to an existing table
            }

            yield return (name, def);
        }
    }

    private static async Task<bool> TableExistsAsync(SqliteConnection connection, string table, CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @Name";
        command.Parameters.AddWithValue("@Name", table);
        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(result, CultureInfo.InvariantCulture) > 0;
    }

    private static async Task<HashSet<string>> ReadColumnsAsync(SqliteConnection connection, string table, CancellationToken cancellationToken)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();

        // PRAGMA table_info(name) returns one row per column with the column name at index 1.
        // Compare against the ACTUAL schema, not the DDL text.
        command.CommandText = "PRAGMA table_info(" + table + ");";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            columns.Add(reader.GetString(1));
        }

        return columns;
    }
}
