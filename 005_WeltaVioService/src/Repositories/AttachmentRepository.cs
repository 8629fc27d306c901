/*
 * Stores and reads message attachment rows in a SQLite Attachments table for a device's
 * extraction. BulkInsertAsync splits the input into transactions of up to 1000 rows. In each one,
 * a per-row upsert inserts new attachments and only fills in dimensions on existing rows that had
 * none. The readers return stored dimensions and live photo markers keyed by AttachmentId, or one
 * full row, so callers can compare fresh data with what is already saved.
 * DeleteOrphanAttachmentsAsync loads the current extraction's ids into a temporary table on the
 * same connection, then deletes every Attachments row whose id is absent from it.
 */
using Microsoft.Data.Sqlite;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Enums;
using WeltaVio.Service.Extensions;
using static WeltaVio.Service.Extraction.LivePhotoClassifier;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Repositories
{
    /// <summary>
    /// Repository for managing attachments in the SQLite database
    /// </summary>
    public class AttachmentRepository : Repository, IAttachmentRepository
    {
        /// <summary>
        /// Upsert keyed on AttachmentId. A new id inserts the full row. An existing id only has its
        /// five dimension columns overwritten, and only when the stored Width is NULL and the
        /// incoming Width is not. So dimensions can be backfilled once, but are never replaced or
        /// cleared. Every other column of an existing row is left as first written. When the WHERE
        /// fails, SQLite changes no row and reports zero rows affected.
        /// </summary>
        private const string InsertAttachmentIfNewSql = @"
        INSERT INTO Attachments (
            AttachmentId,
            MessageId,
            FilePath,
            FileName,
            MimeType,
            FileSize,
            IsDeleted,
            DeletedAt,
            CreatedAt,
            UpdatedAt,
            AttachmentType,
            Width,
            Height,
            RotatedWidth,
            RotatedHeight,
            Rotation,
            IsSticker,
            EmojiImageShortDescription,
            Uti,
            IsLivePhoto,
            IsLivePhotoAuto,
            HasVitality,
            LivePhotoVariation
        ) VALUES (
            @AttachmentId,
            @MessageId,
            @FilePath,
            @FileName,
            @MimeType,
            @FileSize,
            @IsDeleted,
            @DeletedAt,
            @CreatedAt,
            @UpdatedAt,
            @AttachmentType,
            @Width,
            @Height,
            @RotatedWidth,
            @RotatedHeight,
            @Rotation,
            @IsSticker,
            @EmojiImageShortDescription,
            @Uti,
            @IsLivePhoto,
            @IsLivePhotoAuto,
            @HasVitality,
            @LivePhotoVariation
        ) ON CONFLICT(AttachmentId) DO UPDATE SET
            Width = excluded.Width,
            Height = excluded.Height,
            RotatedWidth = excluded.RotatedWidth,
            RotatedHeight = excluded.RotatedHeight,
            Rotation = excluded.Rotation
        WHERE Attachments.Width IS NULL AND excluded.Width IS NOT NULL";

        /// <summary>
        /// Maximum number of attachments written inside one transaction by BulkInsertAsync; for
        /// example, 2,500 attachments run as three transactions of 1000, 1000 and 500.
        /// </summary>
        private const int BatchSize = 1000;

        /// <summary>
        /// Number of ids bound per INSERT statement when filling the temporary id table. Each id
        /// takes one host parameter, so a statement stays at 500 parameters, below SQLite's older
        /// default limit of 999.
        /// </summary>
        private const int TempIdInsertChunkSize = 500;

        public AttachmentRepository(
            IDeviceContextAccessor contextAccessor,
            IScopedConnectionFactory connectionFactory,
            ILogger<AttachmentRepository> logger) : base(contextAccessor, connectionFactory, logger, nameof(AttachmentRepository))
        {
        }

        [LogException]
        public async Task<int> BulkInsertAsync(string udid, IEnumerable<Attachment> attachments)
        {
            // The udid is validated up front, so bad input fails before any connection is opened.
            if (string.IsNullOrWhiteSpace(udid))
            {
                throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
            }

            ArgumentNullException.ThrowIfNull(attachments);

            // Materialised once so the empty check and the chunking do not enumerate the caller's
            // sequence twice.
            var attachmentList = attachments.ToList();
            if (attachmentList.Count == 0)
            {
                LogInfo(Device, "No attachments to insert");
                // An empty input returns 0 without opening a connection or starting a transaction.
                return 0;
            }

            try
            {
                var connection = await GetConnectionAsync();

                var insertedCount = 0;
                // Every chunk shares one connection but commits in its own transaction. A failure
                // in a later chunk does not undo the chunks already committed.
                foreach (var chunk in attachmentList.Chunk(BatchSize))
                {
                    var count = await InsertBatchAsync(connection, chunk);
                    // The total counts rows SQLite reports as changed. That covers both new
                    // inserts and existing rows whose missing dimensions were backfilled, so it is
                    // not a pure count of new rows.
                    insertedCount += count;
                }

                LogInfo(Device, "Inserted {Count} attachments", insertedCount);
                return insertedCount;
            }
            catch (Exception ex)
            {
                LogException(ex, Device, "Failed to bulk insert attachments");
                // The exception is logged and rethrown unchanged, so callers still see the
                // original failure.
                throw;
            }
        }

        /// <summary>
        /// Runs the upsert for each attachment inside one transaction and returns the summed rows
        /// affected.
        /// </summary>
        private async Task<int> InsertBatchAsync(SqliteConnection connection, IEnumerable<Attachment> batch)
        {
            using var transaction = connection.BeginTransaction();

            var insertedCount = 0;

            try
            {
                foreach (var attachment in batch)
                {
                    // A failing attachment is logged and skipped, and the rest of the batch
                    // carries on. The transaction still commits the rows that succeeded.
                    try
                    {
                        // A fresh command per attachment keeps each row's parameter set separate.
                        // It must be bound to the transaction, or SQLite rejects it while the
                        // transaction is open.
                        using var command = new SqliteCommand(InsertAttachmentIfNewSql, connection, transaction);
                        AddAttachmentParameters(command, attachment);
                        var rowsAffected = await command.ExecuteNonQueryAsync();
                        insertedCount += rowsAffected;
                    }
                    catch (Exception ex)
                    {
                        LogException(ex, Device, "Failed to insert attachment {AttachmentId}, skipping", attachment.AttachmentId);
                    }
                }

                await transaction.CommitAsync();
                return insertedCount;
            }
            catch (Exception ex)
            {
                // Reached when something outside the per-row handler fails, such as the commit
                // itself. In that case nothing from this batch is kept.
                await transaction.RollbackAsync();
                LogException(ex, Device, "Batch insert failed, rolling back transaction");
                throw;
            }
        }

        /// <summary>
        /// Builds an AttachmentId-to-dimensions lookup over all non-deleted rows, with NULL columns
        /// kept as null values. Soft-deleted rows are left out, so an id absent from the map may
        /// still exist with IsDeleted set.
        /// </summary>
        public async Task<Dictionary<string, (int? Width, int? Height, int? RotatedWidth, int? RotatedHeight, int? Rotation)>> GetAllExistingDimensionsAsync(string udid)
        {
            if (string.IsNullOrWhiteSpace(udid))
            {
                throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
            }

            var connection = await GetConnectionAsync();

            await using var command = connection.CreateCommand();

            command.CommandText = @"
        SELECT AttachmentId, Width, Height, RotatedWidth, RotatedHeight, Rotation
        FROM Attachments
        WHERE IsDeleted = 0";

            var results = await ExecuteReaderAsync(
                command,
                nameof(GetAllExistingDimensionsAsync),
                reader => (
                    AttachmentId: reader.GetRequired<string>("AttachmentId"),
                    Width: reader.Get<int?>("Width"),
                    Height: reader.Get<int?>("Height"),
                    RotatedWidth: reader.Get<int?>("RotatedWidth"),
                    RotatedHeight: reader.Get<int?>("RotatedHeight"),
                    Rotation: reader.Get<int?>("Rotation")
                )
            );

            // AttachmentId is the upsert's conflict target, so it is unique. Each key is therefore
            // assigned once, and the indexer never silently drops a row.
            var dictionary = new Dictionary<string, (int?, int?, int?, int?, int?)>();
            foreach (var result in results)
            {
                dictionary[result.AttachmentId] = (result.Width, result.Height, result.RotatedWidth, result.RotatedHeight, result.Rotation);
            }

            return dictionary;
        }

        /// <summary>
        /// Returns, for each non-deleted attachment, its stored FilePath together with the four
        /// live photo columns packed into a LivePhotoMarkers value. The integer LivePhotoVariation
        /// column is cast back to the enum, mirroring the int written by AddAttachmentParameters.
        /// </summary>
        public async Task<Dictionary<string, (string? localFilePath, LivePhotoMarkers markers)>> GetAllExistingLivePhotoMarkersAsync(string udid)
        {
            if (string.IsNullOrWhiteSpace(udid))
            {
                throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
            }

            var connection = await GetConnectionAsync();

            await using var command = connection.CreateCommand();

            command.CommandText = @"
        SELECT AttachmentId, FilePath, IsLivePhoto, IsLivePhotoAuto, HasVitality, LivePhotoVariation
        FROM Attachments
        WHERE IsDeleted = 0";

            var results = await ExecuteReaderAsync(
                command,
                nameof(GetAllExistingLivePhotoMarkersAsync),
                reader => (
                    AttachmentId: reader.GetRequired<string>("AttachmentId"),
                    FilePath: reader.Get<string>("FilePath"),
                    Markers: new LivePhotoMarkers(
                        reader.GetRequired<bool>("IsLivePhoto"),
                        reader.GetRequired<bool>("IsLivePhotoAuto"),
                        reader.GetRequired<bool>("HasVitality"),
                        (LivePhotoVariation)reader.GetRequired<int>("LivePhotoVariation"))
                )
            );

            var dictionary = new Dictionary<string, (string? localFilePath, LivePhotoMarkers markers)>();
            foreach (var result in results)
            {
                dictionary[result.AttachmentId] = (result.FilePath, result.Markers);
            }

            return dictionary;
        }

        /// <summary>
        /// Looks up one attachment's dimensions by id. Unlike the all-rows lookup, this query does
        /// not filter on IsDeleted.
        /// </summary>
        public async Task<(int? Width, int? Height, int? RotatedWidth, int? RotatedHeight, int? Rotation)?> GetExistingDimensionsAsync(string udid, string attachmentId)
        {
            if (string.IsNullOrWhiteSpace(udid))
            {
                throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
            }

            if (string.IsNullOrWhiteSpace(attachmentId))
            {
                throw new ArgumentException("AttachmentId cannot be null or empty", nameof(attachmentId));
            }

            var connection = await GetConnectionAsync();

            await using var command = connection.CreateCommand();
            command.CommandText = @"
        SELECT AttachmentId, Width, Height, RotatedWidth, RotatedHeight, Rotation
        FROM Attachments
        WHERE AttachmentId = @AttachmentId";
            command.Parameters.AddWithValue("@AttachmentId", attachmentId);

            var result = await ExecuteSingleAsync(
                command,
                nameof(GetExistingDimensionsAsync),
                reader => (
                    Width: reader.Get<int?>("Width"),
                    Height: reader.Get<int?>("Height"),
                    RotatedWidth: reader.Get<int?>("RotatedWidth"),
                    RotatedHeight: reader.Get<int?>("RotatedHeight"),
                    Rotation: reader.Get<int?>("Rotation")
                )
            );

            // The result is treated as "no dimensions" whenever Width or Height is null, even if
            // the rotated values or Rotation are present. For example, a row with Width 640 and
            // Height NULL returns null.
            if (!result.Width.HasValue || !result.Height.HasValue)
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Loads one complete attachment row by id, mapping every column back onto an Attachment.
        /// </summary>
        public async Task<Attachment?> GetByAttachmentIdAsync(string udid, string attachmentId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(udid))
            {
                throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
            }

            if (string.IsNullOrWhiteSpace(attachmentId))
            {
                throw new ArgumentException("AttachmentId cannot be null or empty", nameof(attachmentId));
            }

            var connection = await GetConnectionAsync();

            await using var command = connection.CreateCommand();
            command.CommandText = @"
        SELECT AttachmentId, MessageId, FilePath, FileName, MimeType, FileSize,
               IsDeleted, DeletedAt, CreatedAt, UpdatedAt, AttachmentType,
               Width, Height, RotatedWidth, RotatedHeight, Rotation,
               IsSticker, EmojiImageShortDescription, Uti, IsLivePhoto, IsLivePhotoAuto, HasVitality, LivePhotoVariation
        FROM Attachments
        WHERE AttachmentId = @AttachmentId
        LIMIT 1";
            command.Parameters.AddWithValue("@AttachmentId", attachmentId);

            // GetRequired is used for columns the insert always binds to a non-null value, and Get
            // for those that may hold NULL. The AttachmentType and LivePhotoVariation integers are
            // cast back to their enums.
            return await ExecuteSingleAsync(
                command,
                nameof(GetByAttachmentIdAsync),
                reader => new Attachment
                {
                    AttachmentId = reader.GetRequired<string>("AttachmentId"),
                    MessageId = reader.GetRequired<string>("MessageId"),
                    FilePath = reader.GetRequired<string>("FilePath"),
                    FileName = reader.Get<string?>("FileName"),
                    MimeType = reader.Get<string?>("MimeType"),
                    FileSize = reader.GetRequired<long>("FileSize"),
                    IsDeleted = reader.GetRequired<bool>("IsDeleted"),
                    DeletedAt = reader.Get<DateTime?>("DeletedAt"),
                    CreatedAt = reader.GetRequired<DateTime>("CreatedAt"),
                    UpdatedAt = reader.GetRequired<DateTime>("UpdatedAt"),
                    AttachmentType = (AttachmentType)reader.GetRequired<int>("AttachmentType"),
                    Width = reader.Get<int?>("Width"),
                    Height = reader.Get<int?>("Height"),
                    RotatedWidth = reader.Get<int?>("RotatedWidth"),
                    RotatedHeight = reader.Get<int?>("RotatedHeight"),
                    Rotation = reader.Get<int?>("Rotation"),
                    IsSticker = reader.GetRequired<bool>("IsSticker"),
                    EmojiImageShortDescription = reader.Get<string?>("EmojiImageShortDescription"),
                    Uti = reader.Get<string?>("Uti"),
                    IsLivePhoto = reader.GetRequired<bool>("IsLivePhoto"),
                    IsLivePhotoAuto = reader.GetRequired<bool>("IsLivePhotoAuto"),
                    HasVitality = reader.GetRequired<bool>("HasVitality"),
                    LivePhotoVariation = (LivePhotoVariation)reader.GetRequired<int>("LivePhotoVariation")
                },
                cancellationToken
            );
        }

        /// <summary>
        /// Hard-deletes every Attachments row whose id is not in the supplied set, including
        /// soft-deleted rows, and returns the number removed.
        /// </summary>
        [LogException]
        public async Task<int> DeleteOrphanAttachmentsAsync(string udid, IEnumerable<string> currentAttachmentIds, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(udid))
            {
                throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
            }

            ArgumentNullException.ThrowIfNull(currentAttachmentIds);

            // Null and empty ids are dropped and duplicates removed with exact, case-sensitive
            // comparison. For example, "a", "a", "" and "A" leave "a" and "A".
            var currentIds = currentAttachmentIds.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).ToList();

            // An empty id set returns 0 without deleting anything. Without this check, the NOT IN
            // query below would match every row and empty the table.
            if (currentIds.Count == 0)
            {
                LogInfo(Device, "No current attachment ids supplied; skipping orphan prune");
                return 0;
            }

            var connection = await GetConnectionAsync();

            await using (var createTemp = connection.CreateCommand())
            {
                // TEMP tables belong to the connection. The DELETE clears any ids left behind if
                // an earlier call on the same connection failed before its DROP ran.
                createTemp.CommandText =
                    "CREATE TEMP TABLE IF NOT EXISTS _CurrentAttachmentIds (AttachmentId TEXT PRIMARY KEY NOT NULL);" +
                    "DELETE FROM _CurrentAttachmentIds;";
                await ExecuteNonQueryAsync(createTemp, nameof(DeleteOrphanAttachmentsAsync), cancellationToken);
            }

            // All chunk inserts share one transaction, so the temp table is filled with every id
            // or, on failure, with none.
            await using (var tx = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken))
            {
                foreach (var chunk in currentIds.Chunk(TempIdInsertChunkSize))
                {
                    await using var insert = connection.CreateCommand();
                    insert.Transaction = tx;
                    var values = new string[chunk.Length];
                    // Parameter names restart at @id0 for each chunk because each chunk gets a new
                    // command. For example, 1,203 ids give statements with 500, 500 and 203 rows,
                    // the last binding @id0 through @id202.
                    for (var i = 0; i < chunk.Length; i++)
                    {
                        var paramName = "@id" + i;
                        values[i] = "(" + paramName + ")";
                        insert.Parameters.AddWithValue(paramName, chunk[i]);
                    }

                    // INSERT OR IGNORE skips any id already in the table instead of failing on the
                    // primary key.
                    insert.CommandText = "INSERT OR IGNORE INTO _CurrentAttachmentIds (AttachmentId) VALUES " +
                        string.Join(",", values) + ";";
                    await insert.ExecuteNonQueryAsync(cancellationToken);
                }

                await tx.CommitAsync(cancellationToken);
            }

            int deleted;
            await using (var delete = connection.CreateCommand())
            {
                // The NOT IN scan can be long on large tables, so this command alone is given 120
                // seconds.
                delete.CommandTimeout = 120;
                delete.CommandText =
                    "DELETE FROM Attachments WHERE AttachmentId NOT IN (SELECT AttachmentId FROM _CurrentAttachmentIds);";
                deleted = await ExecuteNonQueryAsync(delete, nameof(DeleteOrphanAttachmentsAsync), cancellationToken);
            }

            await using (var drop = connection.CreateCommand())
            {
                // The temp table is dropped so the connection does not carry the id list into
                // later work.
                drop.CommandText = "DROP TABLE IF EXISTS _CurrentAttachmentIds;";
                await ExecuteNonQueryAsync(drop, nameof(DeleteOrphanAttachmentsAsync), cancellationToken);
            }

            LogInfo(Device, "Pruned {Count} orphan attachment row(s) not present in current extraction", deleted);
            return deleted;
        }

        /// <summary>
        /// Binds every @ parameter the upsert uses. Nullable values become DBNull.Value so the
        /// column receives SQL NULL. Nullable ints are boxed before the conditional so both
        /// branches have type object. Enums are stored as ints, matching the casts used when rows
        /// are read back.
        /// </summary>
        private static void AddAttachmentParameters(SqliteCommand command, Attachment attachment)
        {
            command.Parameters.AddWithValue("@AttachmentId", attachment.AttachmentId);
            command.Parameters.AddWithValue("@MessageId", attachment.MessageId);
            command.Parameters.AddWithValue("@FilePath", attachment.FilePath);
            command.Parameters.AddWithValue("@FileName", (object?)attachment.FileName ?? DBNull.Value);
            command.Parameters.AddWithValue("@MimeType", (object?)attachment.MimeType ?? DBNull.Value);
            command.Parameters.AddWithValue("@FileSize", attachment.FileSize);
            command.Parameters.AddWithValue("@IsDeleted", attachment.IsDeleted);
            command.Parameters.AddWithValue("@DeletedAt", attachment.DeletedAt.HasValue ? attachment.DeletedAt.Value : DBNull.Value);
            command.Parameters.AddWithValue("@CreatedAt", attachment.CreatedAt);
            command.Parameters.AddWithValue("@UpdatedAt", attachment.UpdatedAt);
            command.Parameters.AddWithValue("@AttachmentType", (int)attachment.AttachmentType);
            command.Parameters.AddWithValue("@Width", attachment.Width.HasValue ? (object)attachment.Width.Value : DBNull.Value);
            command.Parameters.AddWithValue("@Height", attachment.Height.HasValue ? (object)attachment.Height.Value : DBNull.Value);
            command.Parameters.AddWithValue("@RotatedWidth", attachment.RotatedWidth.HasValue ? (object)attachment.RotatedWidth.Value : DBNull.Value);
            command.Parameters.AddWithValue("@RotatedHeight", attachment.RotatedHeight.HasValue ? (object)attachment.RotatedHeight.Value : DBNull.Value);
            command.Parameters.AddWithValue("@Rotation", attachment.Rotation.HasValue ? (object)attachment.Rotation.Value : DBNull.Value);
            command.Parameters.AddWithValue("@IsSticker", attachment.IsSticker);
            command.Parameters.AddWithValue("@EmojiImageShortDescription", (object?)attachment.EmojiImageShortDescription ?? DBNull.Value);
            command.Parameters.AddWithValue("@Uti", (object?)attachment.Uti ?? DBNull.Value);
            command.Parameters.AddWithValue("@IsLivePhoto", attachment.IsLivePhoto);
            command.Parameters.AddWithValue("@IsLivePhotoAuto", attachment.IsLivePhotoAuto);
            command.Parameters.AddWithValue("@HasVitality", attachment.HasVitality);
            command.Parameters.AddWithValue("@LivePhotoVariation", (int)attachment.LivePhotoVariation);
        }
    }
}
