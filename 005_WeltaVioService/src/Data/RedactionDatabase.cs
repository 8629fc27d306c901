using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WeltaVio.Core.Interfaces; 
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Data;

public sealed class RedactionDatabase : IDisposable
{
    /// <summary>
    /// Called only when the connection is first opened, not at construction, so a device-based
    /// instance can be built before any device context exists.
    /// </summary>
    private readonly Func<string> _pathProvider;
    /// <summary>
    /// Null until the first open; after that the same connection serves every caller until Dispose.
    /// </summary>
    private SqliteConnection? _connection;
    private bool _disposed;

    internal SqliteConnection Connection => EnsureOpened();

    public RedactionDatabase(string databasePath)
    {
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            throw new ArgumentException("Database path cannot be null or whitespace.", nameof(databasePath));
        }
        // The path is captured as-is; a whitespace-only value is rejected here, so the later check
        // in EnsureOpened can only fail for the device-based constructor.
        _pathProvider = () => databasePath;
    }

    public RedactionDatabase(IDevicePathResolver pathResolver, IDeviceContextAccessor contextAccessor)
    {
        if (pathResolver == null)
        {
            throw new ArgumentNullException(nameof(pathResolver));
        }

        if (contextAccessor == null)
        {
            throw new ArgumentNullException(nameof(contextAccessor));
        }
        // The lambda defers reading the device context until the connection opens. Because the
        // connection is then cached, a later change of context on the same instance does not
        // switch databases.
        _pathProvider = () =>
        {
            // Either a missing context or a missing device yields null here and lands in the same
            // error below.
            var udid = contextAccessor.Current?.Device?.Udid;
            if (string.IsNullOrWhiteSpace(udid))
            {
                throw new InvalidOperationException(
                    "Cannot resolve RedactionDatabase: no DeviceContext set on the current scope. " +
                    "Ensure DeviceContextEndpointFilter ran (X-Device-Udid header).");
            }
            // The resolver maps the device identifier to that device's own database file, keeping
            // each device's redactions in a separate file.
            return pathResolver.GetRedactionDatabasePath(udid);
        };
    }

    /// <summary>
    /// Returns once the schema script has run. A first call opens the connection, and EnsureOpened
    /// already runs the same script then, so this call runs it a second time.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var connection = EnsureOpened();
        await using var command = connection.CreateCommand();

        // The script first drops the two always_mask tables on every run. It then creates each
        // table and index with IF NOT EXISTS, so running it again leaves existing rows and indexes
        // untouched. It is identical to the script in EnsureOpened, and a schema change needs to
        // go into both.
        command.CommandText = """
        DROP TABLE IF EXISTS always_mask_chat_dismissals;
        DROP TABLE IF EXISTS always_mask_strings;

        CREATE TABLE IF NOT EXISTS redaction_views (
            view_id TEXT PRIMARY KEY NOT NULL,
            chat_id TEXT NOT NULL,
            name TEXT,
            derived_from_view_id TEXT,
            last_exported_at TEXT,
            last_exported_bates_range TEXT,
            last_active_at TEXT,
            archived INTEGER NOT NULL DEFAULT 0,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_views_chat_archived
            ON redaction_views(chat_id, archived);

        CREATE INDEX IF NOT EXISTS idx_redaction_views_chat_last_active
            ON redaction_views(chat_id, last_active_at);

        CREATE TABLE IF NOT EXISTS redaction_view_export_snapshots (
            snapshot_id TEXT PRIMARY KEY NOT NULL,
            view_id TEXT NOT NULL,
            export_id TEXT NOT NULL,
            bates_range TEXT,
            snapshot_json TEXT NOT NULL,
            pdf_sha256 TEXT,
            created_at TEXT NOT NULL,
            FOREIGN KEY (view_id) REFERENCES redaction_views(view_id)
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_snapshots_view
            ON redaction_view_export_snapshots(view_id);
        CREATE INDEX IF NOT EXISTS idx_redaction_snapshots_export
            ON redaction_view_export_snapshots(export_id);

        CREATE TABLE IF NOT EXISTS redaction_rules (
            rule_id TEXT PRIMARY KEY NOT NULL,
            view_id TEXT NOT NULL,
            pattern TEXT NOT NULL,
            whole_word INTEGER NOT NULL DEFAULT 0,
            case_insensitive INTEGER NOT NULL DEFAULT 0,
            enabled INTEGER NOT NULL DEFAULT 1,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            FOREIGN KEY (view_id) REFERENCES redaction_views(view_id)
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_rules_view_enabled
            ON redaction_rules(view_id, enabled);

        CREATE TABLE IF NOT EXISTS redaction_rule_exceptions (
            exception_id TEXT PRIMARY KEY NOT NULL,
            rule_id TEXT NOT NULL,
            message_id TEXT NOT NULL,
            span_start INTEGER NOT NULL,
            span_end INTEGER NOT NULL,
            FOREIGN KEY (rule_id) REFERENCES redaction_rules(rule_id)
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_rule_exceptions_rule
            ON redaction_rule_exceptions(rule_id);
        CREATE INDEX IF NOT EXISTS idx_redaction_rule_exceptions_message
            ON redaction_rule_exceptions(message_id);

        CREATE TABLE IF NOT EXISTS redaction_manual_spans (
            span_id TEXT PRIMARY KEY NOT NULL,
            view_id TEXT NOT NULL,
            message_id TEXT NOT NULL,
            span_start INTEGER NOT NULL,
            span_end INTEGER NOT NULL,
            created_at TEXT NOT NULL,
            FOREIGN KEY (view_id) REFERENCES redaction_views(view_id)
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_manual_spans_view_message
            ON redaction_manual_spans(view_id, message_id);

        CREATE TABLE IF NOT EXISTS redaction_whole_messages (
            whole_id TEXT PRIMARY KEY NOT NULL,
            view_id TEXT NOT NULL,
            message_id TEXT NOT NULL,
            created_at TEXT NOT NULL,
            FOREIGN KEY (view_id) REFERENCES redaction_views(view_id)
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_whole_messages_view_message
            ON redaction_whole_messages(view_id, message_id);

        CREATE TABLE IF NOT EXISTS redaction_auto_redact_strings (
            string_id TEXT PRIMARY KEY NOT NULL,
            encrypted_pattern BLOB NOT NULL,
            whole_word INTEGER NOT NULL DEFAULT 0,
            case_insensitive INTEGER NOT NULL DEFAULT 1,
            created_at TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS redaction_auto_redact_applied (
            chat_id TEXT NOT NULL,
            string_id TEXT NOT NULL,
            applied_at TEXT NOT NULL,
            PRIMARY KEY (chat_id, string_id),
            FOREIGN KEY (string_id) REFERENCES redaction_auto_redact_strings(string_id) ON DELETE CASCADE
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_auto_redact_applied_chat
            ON redaction_auto_redact_applied(chat_id);

        CREATE TABLE IF NOT EXISTS redaction_auto_redact_dismissals (
            chat_id TEXT NOT NULL,
            string_id TEXT NOT NULL,
            dismissed_at TEXT NOT NULL,
            PRIMARY KEY (chat_id, string_id),
            FOREIGN KEY (string_id) REFERENCES redaction_auto_redact_strings(string_id) ON DELETE CASCADE
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_auto_redact_dismissals_chat
            ON redaction_auto_redact_dismissals(chat_id);
    """;

        // All statements in the script run through this single command call, so a cancellation or
        // failure can leave only some of them applied.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private SqliteConnection EnsureOpened()
{
    ThrowIfDisposed();

    if (_connection is not null)
    {
        return _connection;
    }

    // Any exception from the provider, such as a missing device context, propagates here and
    // leaves _connection null, so the next call tries again.
    var databasePath = _pathProvider();
    if (string.IsNullOrWhiteSpace(databasePath))
    {
        throw new InvalidOperationException("RedactionDatabase path provider returned null or empty.");
    }

    // In-memory sources have no directory on disk, so creating one is skipped for them.
    if (!IsInMemoryPath(databasePath))
    {
        var directory = Path.GetDirectoryName(databasePath);
        // A bare file name such as "redaction.db" gives an empty directory, so nothing is created
        // and the file is placed relative to the process's current directory.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    // ReadWriteCreate creates the database file if it is absent. With pooling off, disposing the
    // connection releases the file handle instead of keeping it in a pool.
    var builder = new SqliteConnectionStringBuilder
    {
        DataSource = databasePath,
        Mode = SqliteOpenMode.ReadWriteCreate,
        Cache = SqliteCacheMode.Shared,
        Pooling = false
    };

    var connectionString = builder.ToString();
    // The field is assigned before Open, so if Open or the setup below throws, later calls see a
    // non-null connection and return it without redoing the setup.
    _connection = new SqliteConnection(connectionString);
    _connection.Open();
    
    ConfigurePragmas();
    
    using (var command = _connection.CreateCommand())
    {
        // The same script as in InitializeAsync: the always_mask drops run on each open, and the
        // IF NOT EXISTS clauses make the creates safe on an existing file.
        command.CommandText = """
        DROP TABLE IF EXISTS always_mask_chat_dismissals;
        DROP TABLE IF EXISTS always_mask_strings;

        CREATE TABLE IF NOT EXISTS redaction_views (
            view_id TEXT PRIMARY KEY NOT NULL,
            chat_id TEXT NOT NULL,
            name TEXT,
            derived_from_view_id TEXT,
            last_exported_at TEXT,
            last_exported_bates_range TEXT,
            last_active_at TEXT,
            archived INTEGER NOT NULL DEFAULT 0,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_views_chat_archived
            ON redaction_views(chat_id, archived);

        CREATE INDEX IF NOT EXISTS idx_redaction_views_chat_last_active
            ON redaction_views(chat_id, last_active_at);

        CREATE TABLE IF NOT EXISTS redaction_view_export_snapshots (
            snapshot_id TEXT PRIMARY KEY NOT NULL,
            view_id TEXT NOT NULL,
            export_id TEXT NOT NULL,
            bates_range TEXT,
            snapshot_json TEXT NOT NULL,
            pdf_sha256 TEXT,
            created_at TEXT NOT NULL,
            FOREIGN KEY (view_id) REFERENCES redaction_views(view_id)
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_snapshots_view
            ON redaction_view_export_snapshots(view_id);
        CREATE INDEX IF NOT EXISTS idx_redaction_snapshots_export
            ON redaction_view_export_snapshots(export_id);

        CREATE TABLE IF NOT EXISTS redaction_rules (
            rule_id TEXT PRIMARY KEY NOT NULL,
            view_id TEXT NOT NULL,
            pattern TEXT NOT NULL,
            whole_word INTEGER NOT NULL DEFAULT 0,
            case_insensitive INTEGER NOT NULL DEFAULT 0,
            enabled INTEGER NOT NULL DEFAULT 1,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            FOREIGN KEY (view_id) REFERENCES redaction_views(view_id)
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_rules_view_enabled
            ON redaction_rules(view_id, enabled);

        CREATE TABLE IF NOT EXISTS redaction_rule_exceptions (
            exception_id TEXT PRIMARY KEY NOT NULL,
            rule_id TEXT NOT NULL,
            message_id TEXT NOT NULL,
            span_start INTEGER NOT NULL,
            span_end INTEGER NOT NULL,
            FOREIGN KEY (rule_id) REFERENCES redaction_rules(rule_id)
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_rule_exceptions_rule
            ON redaction_rule_exceptions(rule_id);
        CREATE INDEX IF NOT EXISTS idx_redaction_rule_exceptions_message
            ON redaction_rule_exceptions(message_id);

        CREATE TABLE IF NOT EXISTS redaction_manual_spans (
            span_id TEXT PRIMARY KEY NOT NULL,
            view_id TEXT NOT NULL,
            message_id TEXT NOT NULL,
            span_start INTEGER NOT NULL,
            span_end INTEGER NOT NULL,
            created_at TEXT NOT NULL,
            FOREIGN KEY (view_id) REFERENCES redaction_views(view_id)
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_manual_spans_view_message
            ON redaction_manual_spans(view_id, message_id);

        CREATE TABLE IF NOT EXISTS redaction_whole_messages (
            whole_id TEXT PRIMARY KEY NOT NULL,
            view_id TEXT NOT NULL,
            message_id TEXT NOT NULL,
            created_at TEXT NOT NULL,
            FOREIGN KEY (view_id) REFERENCES redaction_views(view_id)
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_whole_messages_view_message
            ON redaction_whole_messages(view_id, message_id);

        CREATE TABLE IF NOT EXISTS redaction_auto_redact_strings (
            string_id TEXT PRIMARY KEY NOT NULL,
            encrypted_pattern BLOB NOT NULL,
            whole_word INTEGER NOT NULL DEFAULT 0,
            case_insensitive INTEGER NOT NULL DEFAULT 1,
            created_at TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS redaction_auto_redact_applied (
            chat_id TEXT NOT NULL,
            string_id TEXT NOT NULL,
            applied_at TEXT NOT NULL,
            PRIMARY KEY (chat_id, string_id),
            FOREIGN KEY (string_id) REFERENCES redaction_auto_redact_strings(string_id) ON DELETE CASCADE
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_auto_redact_applied_chat
            ON redaction_auto_redact_applied(chat_id);

        CREATE TABLE IF NOT EXISTS redaction_auto_redact_dismissals (
            chat_id TEXT NOT NULL,
            string_id TEXT NOT NULL,
            dismissed_at TEXT NOT NULL,
            PRIMARY KEY (chat_id, string_id),
            FOREIGN KEY (string_id) REFERENCES redaction_auto_redact_strings(string_id) ON DELETE CASCADE
        );

        CREATE INDEX IF NOT EXISTS idx_redaction_auto_redact_dismissals_chat
            ON redaction_auto_redact_dismissals(chat_id);
    """;
        command.ExecuteNonQuery();
    }

    return _connection;
    }
    
    private void ConfigurePragmas()
    {
        if (_connection is null)
        {
            return;
        }

        using var command = _connection.CreateCommand();
        // WAL lets readers run while a write is in progress, and NORMAL syncing is the usual
        // pairing with it. A negative cache_size is read by SQLite as kibibytes, so -65536 asks
        // for 65536 KiB, that is 64 MiB. Temporary tables and indexes are kept in memory.
        command.CommandText = """
        PRAGMA journal_mode = WAL;
        PRAGMA synchronous = NORMAL;
        PRAGMA cache_size = -65536;
        PRAGMA temp_store = MEMORY;
        PRAGMA foreign_keys = ON;
    """;

        command.ExecuteNonQuery();
    }

    private static bool IsInMemoryPath(string path)
    {
        // The match is a case-insensitive substring test, so ":memory:", ":MEMORY:" and
        // "file::memory:?cache=shared" all count, as does any path that merely contains the text.
        if (path.Contains(":memory:", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(RedactionDatabase));
        }
    }

    /// <summary>
    /// Calling it again is a no-op. After the first call, every method and the Connection property
    /// throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The connection may never have been opened, in which case there is nothing to close. With
        // pooling off, this closes the underlying database, and for an in-memory source its
        // contents are lost once no connection to it remains.
        _connection?.Dispose();
        // The flag is set only after the connection is disposed, so an exception from that dispose
        // leaves the instance marked as still usable.
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
