#nullable enable

using WeltaVio.Core.Data;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;

using Microsoft.Data.Sqlite;

namespace WeltaVio.Service.Data
{
    /// <summary>
    /// Manages database schema creation and initialization for iOS device message databases.
    /// Creates SQLite databases with optimized schema for message storage.
    /// Extends ComponentBase to provide consistent logging context managed by Service project.
    /// </summary>
    public class DatabaseSchemaManager : ComponentBase, IDatabaseSchemaManager
    {
        private readonly IDevicePathResolver _pathResolver;
        private readonly IServiceScopeFactory _scopeFactory;

        public DatabaseSchemaManager(IDevicePathResolver pathResolver, IServiceScopeFactory scopeFactory, ILogger<DatabaseSchemaManager> logger)
            : base(logger, component: "Schema")
        {
            _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
            _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        }

        /// <summary>
        /// Order matters: drift check and possible delete, then open the scoped connection, then
        /// apply the schema, then clear cached column info.
        /// </summary>
        public async Task EnsureSchemaAsync(Device device)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            try
            {
                var databasePath = _pathResolver.GetDatabasePath(device.Udid);

                LogDebug(device, "Ensuring schema exists at {DatabasePath}", databasePath);

                // Schema-version gate, BEFORE opening the scoped connection. A
                // database written by an older build can carry a drifted table
                // that `CREATE TABLE IF NOT EXISTS` leaves untouched, so the schema
                // alone cannot repair it — the stale database must be rebuilt from
                // the unchanged iOS backup at the current schema. Detect the drift
                // on a transient (pool-bypassing) connection first; on drift,
                // DELETE the stale database before the scoped connection ever holds
                // it open, so the extraction re-creates it fresh.
                await ReconcileSchemaDriftAsync(device, databasePath);

                // Create scope for scoped connection factory
                await using var scope = _scopeFactory.CreateAsyncScope();
                var connectionFactory = scope.ServiceProvider.GetRequiredService<IScopedConnectionFactory>();

                // The connection comes from the scope and is not disposed here; disposing the
                // scope at the end of the method releases it.
                var connection = await connectionFactory.GetConnectionAsync(databasePath);
                var wasCreated = await ApplySchemaAsync(connection);

                // The schema may have changed; drop any cached column information for this database.
                WeltaVio.Service.Repositories.MessageColumnAvailability.Invalidate(databasePath);

                if (wasCreated)
                {
                    LogInfo(device, "Database schema initialized successfully");
                }
                else
                {
                    LogDebug(device, "Database schema already exists");
                }
            }
            catch (Exception ex)
            {
                LogException(ex, device, "Failed to ensure database schema");
                // Rethrown after logging, so a schema failure stops the caller instead of
                // extraction continuing against a half-made database.
                throw;
            }
        }

        /// <summary>
        /// Detect a stale/drifted device database and drop it so the unchanged
        /// iOS backup re-extracts into a freshly-built (current-schema) database,
        /// instead of failing on a table the non-destructive
        /// CREATE TABLE IF NOT EXISTS cannot fix. A database whose source backup
        /// is absent is NOT dropped (there'd be nothing to re-extract from and
        /// we'd lose the only copy).
        /// </summary>
        private async Task ReconcileSchemaDriftAsync(Device device, string databasePath)
        {
            if (!File.Exists(databasePath))
            {
                return; // first extraction — nothing to reconcile
            }

            // The probe opens ReadWrite with no Create flag, so it needs the file to exist; the
            // File.Exists check above comes first for that reason.
            var drift = await DetectDriftAsync(databasePath);
            if (!drift.HasDrift)
            {
                return;
            }

            // Only drop the stale database when the iOS backup source still exists,
            // so extraction can transparently re-create it at the current schema.
            if (!BackupSourcePresent(device.Udid))
            {
                LogWarning(device,
                    "Schema drift detected ({Detail}) but the iOS backup source is absent; NOT dropping the database to avoid losing the only copy. Extraction may fail until the device is re-backed-up.",
                    drift.Detail);
                return;
            }

            LogWarning(device,
                "Schema drift detected ({Detail}); dropping stale database, will recreate and re-extract.",
                drift.Detail);

            // On a failed delete the old file stays and the schema is applied in place, so drifted
            // tables can still fail later.
            if (!TryDeleteDatabaseFiles(device, databasePath))
            {
                // Couldn't drop it (e.g. locked elsewhere); fall through to the
                // normal path — it will either re-create in place or surface the
                // original constraint error.
                LogWarning(device, "Failed to delete the stale database; falling back to applying the current schema in place (may still fail on drifted columns).");
            }

            // Drop any cached column information for this path.
            WeltaVio.Service.Repositories.MessageColumnAvailability.Invalidate(databasePath);
        }

        /// <summary>
        /// Run the drift probe on a transient (pool-bypassing) SQLite connection so
        /// its handle is closed on disposal and never holds the file
        /// when we later attempt to delete it.
        /// </summary>
        private static async Task<SchemaDriftResult> DetectDriftAsync(string databasePath)
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false
            };

            // Pooling is off, so disposing this connection really closes the handle; a pooled
            // handle could keep the file locked and block the delete that follows.
            await using var connection = new SqliteConnection(builder.ToString());
            await connection.OpenAsync();
            return await SchemaDriftDetector.DetectAsync(connection);
        }

        /// <summary>
        /// True when the on-disk iOS backup source still exists, i.e. the backed-up
        /// message database file is present. Only then is it safe to drop a stale WeltaVio
        /// database (it can be re-extracted from the still-present backup).
        /// </summary>
        private bool BackupSourcePresent(string udid)
        {
            var backupRoot = _pathResolver.GetBackupPath(udid);
            var metadataPath = Path.Combine(backupRoot, "3d0d7e5fb2ce288813306e4d4636395e047a3d28"[..2], "3d0d7e5fb2ce288813306e4d4636395e047a3d28");
            // Only the presence of this one file in the backup is checked; it is not opened or
            // validated.
            return File.Exists(metadataPath);
        }

        /// <summary>
        /// Delete the database and its WAL/SHM sidecars after releasing any
        /// pooled SQLite handles for the file.
        /// </summary>
        private bool TryDeleteDatabaseFiles(Device device, string databasePath)
        {
            // Release any pooled SQLite handles for this database BEFORE the
            // File.Delete, so the delete does not race the pool.
            WeltaVio.Service.Infrastructure.SqliteHandleRelease.ForDatabaseFile(databasePath);

            try
            {
                // ReconcileSchemaDriftAsync used a transient, non-pooled
                // connection, so a plain delete is sufficient.
                File.Delete(databasePath);
                // The WAL and SHM sidecars are removed after the main file. A leftover WAL next to
                // a freshly created database could otherwise be applied to it.
                DeleteSidecarIfPresent(device, databasePath + "-wal");
                DeleteSidecarIfPresent(device, databasePath + "-shm");
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LogException(ex, device, "Could not delete stale database at {DatabasePath}", databasePath);
                return false;
            }
        }

        private void DeleteSidecarIfPresent(Device device, string sidecarPath)
        {
            if (!File.Exists(sidecarPath))
            {
                return;
            }

            try
            {
                File.Delete(sidecarPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A stale WAL/SHM is recoverable; log and continue rather than fail
                // the whole extraction — the main file is already gone.
                LogWarning(device, "Could not delete WAL sidecar {SidecarPath}: {Message}", sidecarPath, ex.Message);
            }
        }

        private static async Task<bool> ApplySchemaAsync(SqliteConnection connection)
        {
            try
            {
                using var schemaCommand = connection.CreateCommand();
                schemaCommand.CommandText = MessageDatabaseConstants.CreateSchemaSQL;
                await schemaCommand.ExecuteNonQueryAsync();

                using var repairCommand = connection.CreateCommand();
                // Rebuilds missing full-text rows for non-deleted messages whose MessageType is
                // not 2, including live attachment names and edit-history text. OR IGNORE and the
                // NOT IN filter make repeat runs add nothing.
                repairCommand.CommandText = @"
        INSERT OR IGNORE INTO Messages_fts (rowid, MessageId, Content, AttachmentNames, EditHistory)
        SELECT m.rowid, m.MessageId, m.Content,
               (SELECT GROUP_CONCAT(a.FileName, ' ')
                FROM Attachments a
                WHERE a.MessageId = m.MessageId AND a.IsDeleted = 0),
               (SELECT GROUP_CONCAT(json_extract(e.value, '$.text'), ' ') FROM json_each(m.EditHistory) e)
        FROM Messages m
        WHERE m.MessageType != 2 AND m.IsDeleted = 0
          AND m.MessageId NOT IN (SELECT MessageId FROM Messages_fts);
    ";
                await repairCommand.ExecuteNonQueryAsync();

                // ANALYZE updates sqlite_stat1 so the query planner works from
                // real statistics instead of guessing at index selectivity.
                using var analyzeCommand = connection.CreateCommand();
                analyzeCommand.CommandText = @"
        PRAGMA analysis_limit=400;
        ANALYZE;
    ";
                await analyzeCommand.ExecuteNonQueryAsync();

                // Any run that reaches this point returns true, even when every table already
                // existed, so the caller's "initialized" log does not mean a new database was
                // made.
                return true; // Schema was created
            }
            catch (SqliteException)
            {
                // Any SQLite error in these steps is passed on to the caller, which logs it as
                // a failure and stops.
                throw;
            }
        }
    }
}
