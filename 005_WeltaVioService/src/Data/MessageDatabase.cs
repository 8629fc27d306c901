using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using WeltaVio.Core.Data;
using WeltaVio.Core.Data.Mapping;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Data
{
    /// <summary>
    /// SQLite database handler for storing and querying iOS message data.
    /// Manages database initialization, CRUD operations, and FTS5 full-text search.
    /// </summary>
    public class MessageDatabase : IMessageDatabase, IDisposable
    {
        /// <summary>
        /// The single connection every command in this class runs on, opened in the constructor and
        /// closed only by Dispose. Commands here are created per call but share this connection, so
        /// all reads and writes on one instance go through the same SQLite session.
        /// </summary>
        private readonly SqliteConnection _connection;
        /// <summary>
        /// Set once by Dispose and checked by ThrowIfDisposed. Once it is true, every query and
        /// write method throws ObjectDisposedException instead of touching the closed connection.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Gets the SQLite connection for direct access when needed.
        /// </summary>
        public SqliteConnection Connection => _connection;

        /// <summary>
        /// Opens a new SQLite database connection and applies the pragmas (does not initialize
        /// the schema; callers must follow with <see cref="InitializeDatabaseAsync"/>).
        /// </summary>
        /// <param name="databasePath">Path to the SQLite database file.</param>
        public MessageDatabase(string databasePath)
        {
            // Rejects null, empty and whitespace-only paths up front, so the directory and
            // connection-string steps below always receive a usable value.
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                throw new ArgumentException("Database path cannot be null or whitespace.", nameof(databasePath));
            }

            // SQLite creates the database file but not its parent folders, so any missing
            // directory is made first. A bare file name such as "messages.db" gives an empty
            // directory, which skips creation and leaves the file relative to the working
            // directory.
            var directory = Path.GetDirectoryName(databasePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // ReadWriteCreate opens the file for writing and creates it if absent. Shared cache
            // lets connections in this process that open the same file share one page cache.
            var connectionStringBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared
            };

            // The connection is opened synchronously in the constructor, so a bad path or a locked
            // file fails here, before any method can be called.
            _connection = new SqliteConnection(connectionStringBuilder.ToString());
            _connection.Open();

            ConfigurePragmas();
        }

        /// <summary>
        /// Configures SQLite pragmas for performance and integrity.
        /// </summary>
        private void ConfigurePragmas()
        {
            MessageDatabasePragmaConfigurator.Apply(_connection);
        }

        /// <summary>
        /// Initializes the database schema (<see cref="MessageDatabaseConstants.CreateSchemaSQL"/>),
        /// then adds any messages missing from the FTS table and runs <c>ANALYZE</c>.
        /// Returns false when a SQLite error occurs.
        /// </summary>
        public async Task<bool> InitializeDatabaseAsync()
        {
            // The disposed check runs before the try block, so an ObjectDisposedException reaches
            // the caller instead of being turned into a false result.
            ThrowIfDisposed();

            try
            {
                // The three commands are nested so that each runs only after the one before it
                // finished. The schema must exist before the FTS backfill can read Messages, and
                // statistics are gathered last, over the filled tables.
                using (var schemaCommand = _connection.CreateCommand())
                {
                    // The schema script comes from MessageDatabaseConstants and runs as one
                    // multi-statement command. It has to be safe to run against an existing
                    // database, because initialization follows every construction.
                    schemaCommand.CommandText = MessageDatabaseConstants.CreateSchemaSQL;
                    await schemaCommand.ExecuteNonQueryAsync();

                    using (var repairCommand = _connection.CreateCommand())
                    {
                        // Backfills the full-text index for messages that have no entry yet,
                        // reusing each message's rowid so the FTS row and the Messages row share a
                        // key. Attachment names are joined with spaces from the non-deleted
                        // attachments only. Edit history is flattened by pulling the text field
                        // out of each element of the JSON array. Soft-deleted rows and rows whose
                        // MessageType is 2 are not indexed. INSERT OR IGNORE plus the NOT IN
                        // filter mean a rerun adds nothing for messages that are already indexed.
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
                        // Runs after the schema command, so Messages, Attachments and Messages_fts
                        // all exist by the time this statement reads them.
                        await repairCommand.ExecuteNonQueryAsync();

                        // Statistics are refreshed after the backfill, so the query planner sees
                        // the table sizes as they are after this run.
                        using (var analyzeCommand = _connection.CreateCommand())
                        {
                            // analysis_limit caps how many rows ANALYZE samples per index. On a
                            // large message table the statistics become approximate, but the time
                            // ANALYZE takes stays bounded.
                            analyzeCommand.CommandText = @"
        PRAGMA analysis_limit=400;
        ANALYZE;
    ";
                            await analyzeCommand.ExecuteNonQueryAsync();

                            // True is returned only after all three commands have completed
                            // without a SQLite error.
                            return true;
                        }
                    }
                }
            }
            catch (SqliteException)
            {
                // Only SqliteException is turned into false. Any other exception thrown inside the
                // try, such as an I/O or cancellation error, still propagates to the caller.
                return false;
            }
        }

        /// <summary>
        /// Bulk inserts messages with UPSERT semantics (ON CONFLICT DO UPDATE with a change-detection
        /// WHERE-guard) in a single transaction. Returns the number of rows processed, not the number
        /// inserted. UpdatedAt intentionally keeps its original value on UPDATE so that re-extraction
        /// doesn't count every row as modified.
        /// </summary>
        public async Task<int> BulkInsertMessagesAsync(IEnumerable<object> messages)
        {
            // A null sequence is an argument error, while an empty one is a valid no-op, handled
            // just below.
            if (messages == null)
            {
                throw new ArgumentNullException(nameof(messages));
            }

            // Cast<Message> is forced by ToList here, outside any try block. If an element is not
            // a Message, an InvalidCastException escapes before the transaction starts, and it is
            // not wrapped in InvalidOperationException.
            var messageList = messages.Cast<Message>().ToList();
            // An empty input returns 0 before the disposed check, so even a disposed instance
            // answers an empty batch without throwing.
            if (messageList.Count == 0)
            {
                return 0; // Nothing to insert
            }

            // The disposed check sits after the argument checks, so a null argument on a disposed
            // instance still reports ArgumentNullException first.
            ThrowIfDisposed();

            try
            {
                // Counts rows sent to SQLite, not rows changed. A row whose WHERE guard suppresses
                // the update still adds one.
                int totalInserted = 0;

                // Use a single transaction for speed
                using (var transaction = _connection.BeginTransaction())
                {
                    // The inner catch handles every exception type, so any failure midway undoes
                    // all rows sent so far in this call. None of the batch is left half-applied.
                    try
                    {
                        // Process in chunks of 1000
                        foreach (var chunk in messageList.Chunk(1000))
                        {
                            // Every message gets its own command inside the one shared
                            // transaction. Chunking only groups the loop: 2500 messages run as
                            // chunks of 1000, 1000 and 500, all committed together, and the method
                            // returns 2500.
                            foreach (var message in chunk)
                            {
                                // A fresh command per row means the mapper starts each time from
                                // an empty parameter collection, so values from the previous
                                // message cannot leak into the next.
                                using (var command = _connection.CreateCommand())
                                {
                                    // Each command has to be enlisted in the open transaction
                                    // explicitly; otherwise Microsoft.Data.Sqlite rejects running
                                    // it on a connection that has a pending transaction.
                                    command.Transaction = transaction;
                                    // Upsert keyed on MessageId. When the row exists, the SET list
                                    // applies only if the WHERE guard finds a difference. IS NOT
                                    // is used on nullable columns because it treats NULL against a
                                    // value as different, whereas != yields NULL and so counts as
                                    // no change. If only a column outside the guard differs, for
                                    // example ChatId alone, the whole update is skipped. DeletedAt
                                    // example: a stored time T with an incoming IsDeleted = 1 and
                                    // a null DeletedAt keeps T, while an incoming IsDeleted = 0
                                    // clears it to NULL.
                                    command.CommandText = @"
        INSERT INTO Messages
            (MessageId, ChatId, SenderContactId, Content, MessageDate, IsSent, IsIMessage, IsRead, DateRead, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, AttributedBody, DecodedText, AssociatedMessageGuid, AssociatedMessageType, ReplyToGuid, IosGuid, ThreadOriginatorGuid, ThreadOriginatorPart, IsAudioMessage, MessageType, AttachmentCount, AttachmentPreview, ExpressiveSendStyleId, BalloonBundleId, PayloadData, DateEdited, IsEdited, IsUnsent, IsSentBySiri, ServiceType, GroupEventType, GroupEventData, ReactionSummary, ReplyToContent, ReplyToSenderName, ReplyToSenderContactId, EditHistory, LinkPreviewTitle, LinkPreviewDescription, LinkPreviewSiteName, LinkPreviewImageUrl, IsScheduled, ScheduledSendTime, PollData)
        VALUES
            (@MessageId, @ChatId, @SenderContactId, @Content, @MessageDate, @IsSent, @IsIMessage, @IsRead, @DateRead, @IsDeleted, @DeletedAt, @CreatedAt, @UpdatedAt, @AttributedBody, @DecodedText, @AssociatedMessageGuid, @AssociatedMessageType, @ReplyToGuid, @IosGuid, @ThreadOriginatorGuid, @ThreadOriginatorPart, @IsAudioMessage, @MessageType, @AttachmentCount, @AttachmentPreview, @ExpressiveSendStyleId, @BalloonBundleId, @PayloadData, @DateEdited, @IsEdited, @IsUnsent, @IsSentBySiri, @ServiceType, @GroupEventType, @GroupEventData, @ReactionSummary, @ReplyToContent, @ReplyToSenderName, @ReplyToSenderContactId, @EditHistory, @LinkPreviewTitle, @LinkPreviewDescription, @LinkPreviewSiteName, @LinkPreviewImageUrl, @IsScheduled, @ScheduledSendTime, @PollData)
        ON CONFLICT(MessageId) DO UPDATE SET
            ChatId = excluded.ChatId,
            SenderContactId = excluded.SenderContactId,
            Content = excluded.Content,
            MessageDate = excluded.MessageDate,
            IsSent = excluded.IsSent,
            IsIMessage = excluded.IsIMessage,
            IsRead = excluded.IsRead,
            DateRead = excluded.DateRead,
            IsDeleted = excluded.IsDeleted,
            -- Keep a deletion timestamp already on the row: DeletionDetector stamps its own
            -- detection time, and re-extraction would otherwise erase it every run.
            DeletedAt = CASE WHEN excluded.IsDeleted = 1
                             THEN COALESCE(excluded.DeletedAt, Messages.DeletedAt)
                             ELSE NULL END,
            -- UpdatedAt intentionally excluded - only set on INSERT, not UPDATE (prevents spurious updates during re-extraction)
            AttributedBody = excluded.AttributedBody,
            DecodedText = excluded.DecodedText,
            AssociatedMessageGuid = excluded.AssociatedMessageGuid,
            AssociatedMessageType = excluded.AssociatedMessageType,
            ReplyToGuid = excluded.ReplyToGuid,
            IosGuid = excluded.IosGuid,
            ThreadOriginatorGuid = excluded.ThreadOriginatorGuid,
            ThreadOriginatorPart = excluded.ThreadOriginatorPart,
            IsAudioMessage = excluded.IsAudioMessage,
            MessageType = excluded.MessageType,
            -- DO NOT update denormalized attachment fields - populated post-insertion
            -- AttachmentCount = excluded.AttachmentCount,
            -- AttachmentPreview = excluded.AttachmentPreview,
            ExpressiveSendStyleId = excluded.ExpressiveSendStyleId,
            BalloonBundleId = excluded.BalloonBundleId,
            PayloadData = excluded.PayloadData,
            DateEdited = excluded.DateEdited,
            IsEdited = excluded.IsEdited,
            IsUnsent = excluded.IsUnsent,
            IsSentBySiri = excluded.IsSentBySiri,
            ServiceType = excluded.ServiceType,
            GroupEventType = excluded.GroupEventType,
            GroupEventData = excluded.GroupEventData,
            -- DO NOT update denormalized fields - populated post-insertion
            -- ReactionSummary = excluded.ReactionSummary,
            -- ReplyToContent = excluded.ReplyToContent,
            -- ReplyToSenderName = excluded.ReplyToSenderName,
            -- ReplyToSenderContactId = excluded.ReplyToSenderContactId,
            EditHistory = excluded.EditHistory,
            LinkPreviewTitle = excluded.LinkPreviewTitle,
            LinkPreviewDescription = excluded.LinkPreviewDescription,
            LinkPreviewSiteName = excluded.LinkPreviewSiteName,
            -- LinkPreviewImageUrl intentionally excluded from UPDATE: starts as the iOS og:image URL,
            -- then ExtractingLinkPreviewImagesStateHandler downloads the image and rewrites this field
            -- to a local relative path. Overwriting it on every re-extraction would clobber the local path
            -- and force the downloader to re-fetch every image each run.
            -- LinkPreviewImageUrl = excluded.LinkPreviewImageUrl
            -- Scheduled message state must be refreshed on re-extraction so that IsScheduled flips
            -- to false once the iOS device actually sends the message (and the iOS date column
            -- reflects the real send time instead of the planned one).
            IsScheduled = excluded.IsScheduled,
            ScheduledSendTime = excluded.ScheduledSendTime
        WHERE
            -- Optimized WHERE clause: Only check fields that commonly change or are critical
            -- This reduces re-extraction overhead from 28 comparisons to 8 comparisons per row
            -- Trade-off: Very rare field changes (ExpressiveSendStyleId, BalloonBundleId, etc.)
            -- may not trigger updates, but these fields almost never change post-insertion
            Messages.Content IS NOT excluded.Content
            OR Messages.DecodedText IS NOT excluded.DecodedText
            OR Messages.IsRead != excluded.IsRead
            OR Messages.DateRead IS NOT excluded.DateRead
            OR Messages.IsDeleted != excluded.IsDeleted
            OR Messages.MessageType IS NOT excluded.MessageType
            OR Messages.IsEdited != excluded.IsEdited
            OR Messages.IsUnsent != excluded.IsUnsent
            OR Messages.DateEdited IS NOT excluded.DateEdited
            OR Messages.EditHistory IS NOT excluded.EditHistory
            OR Messages.IsScheduled != excluded.IsScheduled
            OR Messages.ScheduledSendTime IS NOT excluded.ScheduledSendTime
        RETURNING CreatedAt, UpdatedAt;
    ";
                                    // Add parameters
                                    MessageDatabaseMapper.AddMessageParameters(command, message);
                                    // ExecuteNonQueryAsync discards the row produced by the
                                    // RETURNING clause. Only the execution and any error matter
                                    // here.
                                    await command.ExecuteNonQueryAsync();
                                    // Incremented per executed statement, whether SQLite inserted,
                                    // updated or skipped the row.
                                    totalInserted++;
                                }
                            }
                        }

                        // Commit runs only after every chunk has executed without an exception, so
                        // callers see either the whole batch or none of it.
                        transaction.Commit();
                        return totalInserted;
                    }
                    catch
                    {
                        // The rollback happens before the rethrow, so the connection has no open
                        // transaction when the exception leaves this method. `throw;` keeps the
                        // original stack trace.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            catch (SqliteException ex)
            {
                // A rethrown SqliteException arrives here after the rollback and is wrapped. Other
                // exception types pass through this catch unchanged.
                throw new InvalidOperationException("Failed to bulk insert messages.", ex);
            }
        }

        /// <summary>
        /// Inserts a single message with UPSERT semantics (same ON CONFLICT… WHERE-guard as the bulk
        /// path). Re-running after an incremental re-extraction refreshes content/status columns
        /// without changing UpdatedAt.
        /// </summary>
        public async Task InsertMessageAsync(Message message)
        {
            // The null check comes before the disposed check, so a null argument is reported as
            // such on any instance.
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // This method takes no transaction of its own, so the single statement runs as
            // SQLite's own implicit transaction.
            ThrowIfDisposed();

            try
            {
                using (var command = _connection.CreateCommand())
                {
                    // Same upsert statement as BulkInsertMessagesAsync, with the same guard and
                    // the same columns left out of the update. A change to either copy needs the
                    // matching change in the other, or the single and bulk paths will store
                    // different results.
                    command.CommandText = @"
        INSERT INTO Messages
            (MessageId, ChatId, SenderContactId, Content, MessageDate, IsSent, IsIMessage, IsRead, DateRead, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, AttributedBody, DecodedText, AssociatedMessageGuid, AssociatedMessageType, ReplyToGuid, IosGuid, ThreadOriginatorGuid, ThreadOriginatorPart, IsAudioMessage, MessageType, AttachmentCount, AttachmentPreview, ExpressiveSendStyleId, BalloonBundleId, PayloadData, DateEdited, IsEdited, IsUnsent, IsSentBySiri, ServiceType, GroupEventType, GroupEventData, ReactionSummary, ReplyToContent, ReplyToSenderName, ReplyToSenderContactId, EditHistory, LinkPreviewTitle, LinkPreviewDescription, LinkPreviewSiteName, LinkPreviewImageUrl, IsScheduled, ScheduledSendTime, PollData)
        VALUES
            (@MessageId, @ChatId, @SenderContactId, @Content, @MessageDate, @IsSent, @IsIMessage, @IsRead, @DateRead, @IsDeleted, @DeletedAt, @CreatedAt, @UpdatedAt, @AttributedBody, @DecodedText, @AssociatedMessageGuid, @AssociatedMessageType, @ReplyToGuid, @IosGuid, @ThreadOriginatorGuid, @ThreadOriginatorPart, @IsAudioMessage, @MessageType, @AttachmentCount, @AttachmentPreview, @ExpressiveSendStyleId, @BalloonBundleId, @PayloadData, @DateEdited, @IsEdited, @IsUnsent, @IsSentBySiri, @ServiceType, @GroupEventType, @GroupEventData, @ReactionSummary, @ReplyToContent, @ReplyToSenderName, @ReplyToSenderContactId, @EditHistory, @LinkPreviewTitle, @LinkPreviewDescription, @LinkPreviewSiteName, @LinkPreviewImageUrl, @IsScheduled, @ScheduledSendTime, @PollData)
        ON CONFLICT(MessageId) DO UPDATE SET
            ChatId = excluded.ChatId,
            SenderContactId = excluded.SenderContactId,
            Content = excluded.Content,
            MessageDate = excluded.MessageDate,
            IsSent = excluded.IsSent,
            IsIMessage = excluded.IsIMessage,
            IsRead = excluded.IsRead,
            DateRead = excluded.DateRead,
            IsDeleted = excluded.IsDeleted,
            -- Keep a deletion timestamp already on the row: DeletionDetector stamps its own
            -- detection time, and re-extraction would otherwise erase it every run.
            DeletedAt = CASE WHEN excluded.IsDeleted = 1
                             THEN COALESCE(excluded.DeletedAt, Messages.DeletedAt)
                             ELSE NULL END,
            -- UpdatedAt intentionally excluded - only set on INSERT, not UPDATE (prevents spurious updates during re-extraction)
            AttributedBody = excluded.AttributedBody,
            DecodedText = excluded.DecodedText,
            AssociatedMessageGuid = excluded.AssociatedMessageGuid,
            AssociatedMessageType = excluded.AssociatedMessageType,
            ReplyToGuid = excluded.ReplyToGuid,
            IosGuid = excluded.IosGuid,
            ThreadOriginatorGuid = excluded.ThreadOriginatorGuid,
            ThreadOriginatorPart = excluded.ThreadOriginatorPart,
            IsAudioMessage = excluded.IsAudioMessage,
            MessageType = excluded.MessageType,
            -- DO NOT update denormalized attachment fields - populated post-insertion
            -- AttachmentCount = excluded.AttachmentCount,
            -- AttachmentPreview = excluded.AttachmentPreview,
            ExpressiveSendStyleId = excluded.ExpressiveSendStyleId,
            BalloonBundleId = excluded.BalloonBundleId,
            PayloadData = excluded.PayloadData,
            DateEdited = excluded.DateEdited,
            IsEdited = excluded.IsEdited,
            IsUnsent = excluded.IsUnsent,
            IsSentBySiri = excluded.IsSentBySiri,
            ServiceType = excluded.ServiceType,
            GroupEventType = excluded.GroupEventType,
            GroupEventData = excluded.GroupEventData,
            -- DO NOT update denormalized fields - populated post-insertion
            -- ReactionSummary = excluded.ReactionSummary,
            -- ReplyToContent = excluded.ReplyToContent,
            -- ReplyToSenderName = excluded.ReplyToSenderName,
            -- ReplyToSenderContactId = excluded.ReplyToSenderContactId,
            EditHistory = excluded.EditHistory,
            LinkPreviewTitle = excluded.LinkPreviewTitle,
            LinkPreviewDescription = excluded.LinkPreviewDescription,
            LinkPreviewSiteName = excluded.LinkPreviewSiteName,
            -- LinkPreviewImageUrl intentionally excluded from UPDATE: starts as the iOS og:image URL,
            -- then ExtractingLinkPreviewImagesStateHandler downloads the image and rewrites this field
            -- to a local relative path. Overwriting it on every re-extraction would clobber the local path
            -- and force the downloader to re-fetch every image each run.
            -- LinkPreviewImageUrl = excluded.LinkPreviewImageUrl
            -- Scheduled message state must be refreshed on re-extraction so that IsScheduled flips
            -- to false once the iOS device actually sends the message (and the iOS date column
            -- reflects the real send time instead of the planned one).
            IsScheduled = excluded.IsScheduled,
            ScheduledSendTime = excluded.ScheduledSendTime
        WHERE
            -- Optimized WHERE clause: Only check fields that commonly change or are critical
            -- This reduces re-extraction overhead from 28 comparisons to 8 comparisons per row
            -- Trade-off: Very rare field changes (ExpressiveSendStyleId, BalloonBundleId, etc.)
            -- may not trigger updates, but these fields almost never change post-insertion
            Messages.Content IS NOT excluded.Content
            OR Messages.DecodedText IS NOT excluded.DecodedText
            OR Messages.IsRead != excluded.IsRead
            OR Messages.DateRead IS NOT excluded.DateRead
            OR Messages.IsDeleted != excluded.IsDeleted
            OR Messages.MessageType IS NOT excluded.MessageType
            OR Messages.IsEdited != excluded.IsEdited
            OR Messages.IsUnsent != excluded.IsUnsent
            OR Messages.DateEdited IS NOT excluded.DateEdited
            OR Messages.EditHistory IS NOT excluded.EditHistory
            OR Messages.IsScheduled != excluded.IsScheduled
            OR Messages.ScheduledSendTime IS NOT excluded.ScheduledSendTime
        RETURNING CreatedAt, UpdatedAt;
    ";
                    // The mapper binds every @ parameter named in the statement from the Message.
                    // Both insert paths share it, so the column-to-property mapping is defined in
                    // one place.
                    MessageDatabaseMapper.AddMessageParameters(command, message);
                    // The RETURNING row is discarded. When the guard finds no difference, this
                    // completes with nothing changed and no error.
                    await command.ExecuteNonQueryAsync();
                }
            }
            catch (SqliteException ex)
            {
                // The message id is placed in the error text so the caller can tell which row
                // failed. The original SQLite error is kept as the inner exception.
                throw new InvalidOperationException($"Failed to insert message {message.MessageId}.", ex);
            }
        }

        /// <summary>
        /// Gets a message by its unique message ID, skipping soft-deleted rows and
        /// returning null when no row matches.
        /// </summary>
        public async Task<Message?> GetMessageAsync(string messageId)
        {
            // Blank ids are rejected before any SQL runs. A whitespace-only id would otherwise
            // just match no row and return null.
            if (string.IsNullOrWhiteSpace(messageId))
            {
                throw new ArgumentException("Message ID cannot be null or whitespace.", nameof(messageId));
            }

            ThrowIfDisposed();

            // The command and reader are disposed at the end of the method by these using
            // declarations, after the mapper has read the row.
            using var command = _connection.CreateCommand();
            // Soft-deleted rows are filtered out, so a message marked deleted returns null here
            // exactly like one that never existed. The column order has to match what
            // MessageDatabaseMapper.ReadMessage expects.
            command.CommandText = @"
        SELECT MessageId, ChatId, SenderContactId, Content, MessageDate, IsSent, IsIMessage, IsRead, DateRead, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, AttributedBody, DecodedText, AssociatedMessageGuid, AssociatedMessageType, ReplyToGuid, IosGuid, ThreadOriginatorGuid, ThreadOriginatorPart, IsAudioMessage, MessageType, AttachmentCount, AttachmentPreview, ExpressiveSendStyleId, BalloonBundleId, PayloadData, DateEdited, IsEdited, IsUnsent, IsSentBySiri, ServiceType, GroupEventType, GroupEventData, ReactionSummary, ReplyToContent, ReplyToSenderName, ReplyToSenderContactId, EditHistory, LinkPreviewTitle, LinkPreviewDescription, LinkPreviewSiteName, LinkPreviewImageUrl, IsScheduled, ScheduledSendTime, PollData
        FROM Messages
        WHERE MessageId = @MessageId AND IsDeleted = 0;
    ";
            // Bound as a parameter, so the id is never spliced into the SQL text.
            command.Parameters.AddWithValue("@MessageId", messageId);

            using var reader = await command.ExecuteReaderAsync();
            // Only the first row is read. The upsert keys on MessageId, so at most one row can
            // match.
            if (await reader.ReadAsync())
            {
                return MessageDatabaseMapper.ReadMessage(reader);
            }

            // Null means no live row: either the id is unknown or the row is soft-deleted.
            return null;
        }

        /// <summary>
        /// Gets messages for a conversation in pages of up to <paramref name="limit"/>
        /// (later <paramref name="offset"/> values return later pages), newest first, skipping
        /// soft-deleted rows.
        /// </summary>
        public async Task<List<Message>> GetMessagesByConversationAsync(string chatId, int limit = 100, int offset = 0)
        {
            // Blank chat ids fail fast. Limit and offset are not checked; they go to SQLite
            // exactly as given.
            if (string.IsNullOrWhiteSpace(chatId))
            {
                throw new ArgumentException("Chat ID cannot be null or whitespace.", nameof(chatId));
            }

            ThrowIfDisposed();

            var messages = new List<Message>();

            using var command = _connection.CreateCommand();
            // Newest first, then paged. With limit 100 and offset 200, this returns the 201st to
            // 300th newest live messages of the chat. A negative LIMIT means no limit in SQLite.
            command.CommandText = @"
        SELECT MessageId, ChatId, SenderContactId, Content, MessageDate, IsSent, IsIMessage, IsRead, DateRead, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, AttributedBody, DecodedText, AssociatedMessageGuid, AssociatedMessageType, ReplyToGuid, IosGuid, ThreadOriginatorGuid, ThreadOriginatorPart, IsAudioMessage, MessageType, AttachmentCount, AttachmentPreview, ExpressiveSendStyleId, BalloonBundleId, PayloadData, DateEdited, IsEdited, IsUnsent, IsSentBySiri, ServiceType, GroupEventType, GroupEventData, ReactionSummary, ReplyToContent, ReplyToSenderName, ReplyToSenderContactId, EditHistory, LinkPreviewTitle, LinkPreviewDescription, LinkPreviewSiteName, LinkPreviewImageUrl, IsScheduled, ScheduledSendTime, PollData
        FROM Messages
        WHERE ChatId = @ChatId AND IsDeleted = 0
        ORDER BY MessageDate DESC
        LIMIT @Limit OFFSET @Offset;
    ";
            command.Parameters.AddWithValue("@ChatId", chatId);
            // Limit and offset are bound as parameters rather than formatted into the SQL text.
            command.Parameters.AddWithValue("@Limit", limit);
            command.Parameters.AddWithValue("@Offset", offset);

            using var reader = await command.ExecuteReaderAsync();
            // Rows are mapped one by one in reader order, so the list keeps the newest-first order
            // from the query.
            while (await reader.ReadAsync())
            {
                messages.Add(MessageDatabaseMapper.ReadMessage(reader));
            }

            return messages;
        }

        /// <summary>
        /// Exposes <see cref="SearchMessagesInternalAsync"/> through the
        /// <see cref="IMessageDatabase"/> interface, returning the results boxed as
        /// <c>IEnumerable&lt;object&gt;</c>.
        /// </summary>
        public async Task<System.Collections.Generic.IEnumerable<object>> SearchMessagesAsync(string query)
        {
            // Calls the internal search with its defaults, so through the interface a search
            // returns at most the first 100 hits.
            var messages = await SearchMessagesInternalAsync(query);
            // Cast<object> only re-types the list lazily for the interface. Callers have to cast
            // the elements back to Message themselves.
            return messages.Cast<object>();
        }

        /// <summary>
        /// Searches messages using the FTS5 virtual table (<c>Messages_fts</c>), returning
        /// hits newest first, skipping soft-deleted rows, and defaulting to up to 100 results
        /// per page.
        /// </summary>
        public async Task<List<Message>> SearchMessagesInternalAsync(string query, int limit = 100, int offset = 0)
        {
            // An empty match expression is rejected here. Any other text is passed to FTS5 as-is,
            // so its query syntax applies, and a malformed expression surfaces as a
            // SqliteException from the reader. That exception is not wrapped here.
            if (string.IsNullOrWhiteSpace(query))
            {
                throw new ArgumentException("Search query cannot be null or whitespace.", nameof(query));
            }

            ThrowIfDisposed();

            var messages = new List<Message>();

            using var command = _connection.CreateCommand();
            // The match runs against the FTS table, which covers content, attachment names and
            // edit-history text. Joining back on MessageId pulls the full message row. Deleted
            // messages are filtered again on the Messages side, because the index is not shown
            // being pruned when a message is later marked deleted. Results are ordered by date,
            // not by FTS relevance.
            command.CommandText = @"
        SELECT m.MessageId, m.ChatId, m.SenderContactId, m.Content, m.MessageDate, m.IsSent, m.IsIMessage, m.IsRead, m.DateRead, m.IsDeleted, m.DeletedAt, m.CreatedAt, m.UpdatedAt, m.AttributedBody, m.DecodedText, m.AssociatedMessageGuid, m.AssociatedMessageType, m.ReplyToGuid, m.IosGuid, m.ThreadOriginatorGuid, m.ThreadOriginatorPart, m.IsAudioMessage, m.MessageType, m.AttachmentCount, m.AttachmentPreview, m.ExpressiveSendStyleId, m.BalloonBundleId, m.PayloadData, m.DateEdited, m.IsEdited, m.IsUnsent, m.IsSentBySiri, m.ServiceType, m.GroupEventType, m.GroupEventData, m.ReactionSummary, m.ReplyToContent, m.ReplyToSenderName, m.ReplyToSenderContactId, m.EditHistory, m.LinkPreviewTitle, m.LinkPreviewDescription, m.LinkPreviewSiteName, m.LinkPreviewImageUrl, m.IsScheduled, m.ScheduledSendTime, m.PollData
        FROM Messages m
        INNER JOIN Messages_fts fts ON m.MessageId = fts.MessageId
        WHERE Messages_fts MATCH @Query AND m.IsDeleted = 0
        ORDER BY m.MessageDate DESC
        LIMIT @Limit OFFSET @Offset;
    ";
            // The user's search text is a bound parameter, so it is read as an FTS5 query, never
            // as SQL.
            command.Parameters.AddWithValue("@Query", query);
            // Limit and offset page the date-ordered hits, the same way as in the conversation
            // query.
            command.Parameters.AddWithValue("@Limit", limit);
            command.Parameters.AddWithValue("@Offset", offset);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                messages.Add(MessageDatabaseMapper.ReadMessage(reader));
            }

            return messages;
        }

        /// <summary>
        /// Inserts a single conversation with UPSERT semantics. The <c>DisplayName</c> resolution
        /// is driven by the <c>HasCustomName</c> flag rather than by comparing the incoming value
        /// against the existing one:
        /// <list type="number">
        /// <item><description><c>@NameRemoved</c> → adopt the incoming fallback and clear the flag (iOS parity).</description></item>
        /// <item><description>Incoming row has a REAL custom name → adopt it as-is.</description></item>
        /// <item><description>Incoming is a fallback, but the existing row has a real custom name → PRESERVE it.</description></item>
        /// <item><description>Both are fallbacks → take the incoming value.</description></item>
        /// </list>
        /// <c>HasCustomName</c> itself uses a sticky-on merge (<c>MAX</c>) unless the name was removed,
        /// so a fallback upsert can never clear a real custom name. Incoming NULL last-message values
        /// keep the existing ones. UpdatedAt intentionally keeps its original value on UPDATE.
        /// </summary>
        public async Task InsertConversationAsync(Service.Models.Conversation conversation)
        {
            // The null check runs before the disposed check, matching the other write methods.
            if (conversation == null)
            {
                throw new ArgumentNullException(nameof(conversation));
            }

            ThrowIfDisposed();

            try
            {
                using (var command = _connection.CreateCommand())
                {
                    // The statement also uses @NameRemoved, which is not a column: it has to be
                    // bound by AddConversationParameters, because this method adds no parameters
                    // itself. Trace: the stored row is "Family" with HasCustomName 1, and the
                    // incoming row is a fallback such as "A, B" with HasCustomName 0 and
                    // @NameRemoved 0. DisplayName stays "Family" and the flag stays MAX(1,0) = 1.
                    // Each name test in the WHERE is false, so only a changed participant count or
                    // changed last-message data makes the UPDATE fire.
                    command.CommandText = @"
        INSERT INTO Chats
            (ChatId, DisplayName, IsGroup, ParticipantCount, CreatedAt, UpdatedAt, LastMessageContent, LastMessageDate, LastMessageIsIMessage, LastMessageType, LastMessageServiceType, LastMessageHasAttachment, HasContact, HasCustomName)
        VALUES
            (@ChatId, @DisplayName, @IsGroup, @ParticipantCount, @CreatedAt, @UpdatedAt, @LastMessageContent, @LastMessageDate, @LastMessageIsIMessage, @LastMessageType, @LastMessageServiceType, @LastMessageHasAttachment, @HasContact, @HasCustomName)
        ON CONFLICT(ChatId) DO UPDATE SET
            DisplayName = CASE
                -- iOS name removal: the user cleared the group name → adopt the participant
                -- fallback (honors iOS, which reverts a name-removed group to participant names).
                WHEN @NameRemoved = 1
                THEN excluded.DisplayName
                WHEN excluded.HasCustomName = 1
                THEN excluded.DisplayName
                WHEN Chats.HasCustomName = 1
                THEN Chats.DisplayName
                ELSE excluded.DisplayName
            END,
            -- A removal resets the flag to 0; otherwise the flag is sticky-on (MAX) so a fallback
            -- upsert never clears a real custom name (the #1784 guard).
            HasCustomName = CASE
                WHEN @NameRemoved = 1
                THEN 0
                ELSE MAX(Chats.HasCustomName, excluded.HasCustomName)
            END,
            IsGroup = excluded.IsGroup,
            ParticipantCount = excluded.ParticipantCount,
            -- UpdatedAt intentionally excluded - only set on INSERT, not UPDATE (prevents spurious updates during re-extraction)
            -- #2548: NULL from the chat-extraction stage means UNKNOWN, not NONE. That stage
            -- has no last-message data yet, so an unconditional `= excluded.LastMessageDate` WIPES
            -- the values denormalization wrote on a previous run — permanently, for any run that
            -- re-upserts chats without reaching Extracting_Denormalization. COALESCE preserves the
            -- existing value when the incoming row carries NULL; denormalization remains the sole
            -- authority that sets real last-message values.
            LastMessageContent = COALESCE(excluded.LastMessageContent, Chats.LastMessageContent),
            LastMessageDate = COALESCE(excluded.LastMessageDate, Chats.LastMessageDate),
            LastMessageIsIMessage = COALESCE(excluded.LastMessageIsIMessage, Chats.LastMessageIsIMessage),
            LastMessageType = COALESCE(excluded.LastMessageType, Chats.LastMessageType),
            LastMessageServiceType = COALESCE(excluded.LastMessageServiceType, Chats.LastMessageServiceType),
            LastMessageHasAttachment = COALESCE(excluded.LastMessageHasAttachment, Chats.LastMessageHasAttachment)
        WHERE
            -- Optimized WHERE clause: Only check fields that commonly change.
            -- IsGroup never changes after insertion (chat type is immutable).
            -- Name-guard divergence (a fallback upsert against an existing custom-named row) is
            -- deliberately NOT a trigger: the CASE/MAX above no-op DisplayName + HasCustomName for
            -- that case, so re-firing the UPDATE every re-extraction is pure write churn (#1790
            -- Finding 2). A name removal flips DisplayName→fallback + HasCustomName→0, so it is a
            -- trigger ONLY until that reset has actually landed: gate it on real divergence so a
            -- removed-and-already-reset group stops re-firing a no-op UPDATE every re-extraction
            -- (#1792). A real new custom name (excluded.HasCustomName = 1) flips DisplayName.
            (@NameRemoved = 1 AND (Chats.HasCustomName = 1 OR Chats.DisplayName IS NOT excluded.DisplayName))
            OR (excluded.HasCustomName = 1 AND Chats.DisplayName IS NOT excluded.DisplayName)
            OR (Chats.HasCustomName = 0 AND Chats.DisplayName IS NOT excluded.DisplayName)
            OR (excluded.HasCustomName = 1 AND Chats.HasCustomName = 0)
            OR Chats.ParticipantCount != excluded.ParticipantCount
            -- #2548: these compare against the COALESCEd result, not raw excluded.*, to match the SET
            -- clause above. A raw comparison would report divergence for an incoming NULL against an
            -- existing value — but COALESCE leaves that column untouched, so the UPDATE would fire and
            -- change nothing: pure write churn, the exact defect #1790 Finding 2 / #1792 removed. With
            -- the COALESCE applied on both sides, a no-op re-extraction still updates ZERO rows.
            OR Chats.LastMessageContent IS NOT COALESCE(excluded.LastMessageContent, Chats.LastMessageContent)
            OR Chats.LastMessageDate IS NOT COALESCE(excluded.LastMessageDate, Chats.LastMessageDate)
            OR Chats.LastMessageType IS NOT COALESCE(excluded.LastMessageType, Chats.LastMessageType)
            OR Chats.LastMessageHasAttachment IS NOT COALESCE(excluded.LastMessageHasAttachment, Chats.LastMessageHasAttachment);
    ";
                    // Add parameters
                    MessageDatabaseMapper.AddConversationParameters(command, conversation);
                    // Conflicts are settled on ChatId. A brand-new chat takes every value from the
                    // parameters, including null last-message fields, because the COALESCE merging
                    // only applies on update.
                    await command.ExecuteNonQueryAsync();
                }
            }
            catch (SqliteException ex)
            {
                // The chat id goes into the message, and the SQLite error is kept as the inner
                // exception.
                throw new InvalidOperationException($"Failed to insert conversation {conversation.ChatId}.", ex);
            }
        }

        /// <summary>
        /// Returns the conversation for <paramref name="chatId"/>, or null when no row matches.
        /// </summary>
        public async Task<Service.Models.Conversation?> GetConversationAsync(string chatId)
        {
            // Blank ids are rejected before querying. This lookup has no IsDeleted filter, so
            // every row with the id can be returned.
            if (string.IsNullOrWhiteSpace(chatId))
            {
                throw new ArgumentException("Chat ID cannot be null or whitespace.", nameof(chatId));
            }

            ThrowIfDisposed();

            using var command = _connection.CreateCommand();
            // The column order matches what MessageDatabaseMapper.ReadConversation reads.
            // HasContact and HasCustomName are written by the upsert but not selected here.
            command.CommandText = @"
        SELECT ChatId, DisplayName, IsGroup, ParticipantCount, CreatedAt, UpdatedAt, LastMessageContent, LastMessageDate, LastMessageIsIMessage, LastMessageType, LastMessageServiceType, LastMessageHasAttachment
        FROM Chats
        WHERE ChatId = @ChatId;
    ";
            command.Parameters.AddWithValue("@ChatId", chatId);

            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return MessageDatabaseMapper.ReadConversation(reader);
            }

            // Null only when no Chats row has this ChatId.
            return null;
        }

        /// <summary>
        /// Returns every conversation, most recently updated first.
        /// </summary>
        public async Task<List<Service.Models.Conversation>> GetAllConversationsAsync()
        {
            // No arguments, so the disposed check is the only guard before querying.
            ThrowIfDisposed();

            var conversations = new List<Service.Models.Conversation>();

            using var command = _connection.CreateCommand();
            // Orders by UpdatedAt, which the upsert in this class sets only on insert. The order
            // therefore reflects the UpdatedAt values stored in each row, not the latest upsert.
            // There is no LIMIT, so every chat is loaded into memory.
            command.CommandText = @"
        SELECT ChatId, DisplayName, IsGroup, ParticipantCount, CreatedAt, UpdatedAt, LastMessageContent, LastMessageDate, LastMessageIsIMessage, LastMessageType, LastMessageServiceType, LastMessageHasAttachment
        FROM Chats
        ORDER BY UpdatedAt DESC;
    ";

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                conversations.Add(MessageDatabaseMapper.ReadConversation(reader));
            }

            return conversations;
        }

        /// <summary>
        /// Inserts a contact row and, when the contact has an identifier, records it in
        /// <c>ContactIdentifiers</c> for the given device.
        /// </summary>
        public async Task InsertContactAsync(Service.Models.Contact contact, string? deviceUdid = null)
        {
            // Null contacts are rejected. A null deviceUdid is allowed as long as the contact has
            // no identifier.
            if (contact == null)
            {
                throw new ArgumentNullException(nameof(contact));
            }

            ThrowIfDisposed();

            try
            {
                using (var command = _connection.CreateCommand())
                {
                    // A plain INSERT with no conflict clause, unlike the other writers. A
                    // constraint violation surfaces as SqliteException and is wrapped in the catch
                    // below.
                    command.CommandText = @"
        INSERT INTO Contacts
            (ContactId, Identifier, DisplayName, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, IsAddressBook, PhotoData)
        VALUES
            (@ContactId, @Identifier, @DisplayName, @IsDeleted, @DeletedAt, @CreatedAt, @UpdatedAt, @IsAddressBook, @PhotoData);
    ";
                    // The contact's column values are bound by the mapper. The identifier row
                    // below binds its parameters inline instead.
                    MessageDatabaseMapper.AddContactParameters(command, contact);
                    await command.ExecuteNonQueryAsync();

                    // Insert into ContactIdentifiers table for participant lookup
                    if (!string.IsNullOrWhiteSpace(contact.Identifier))
                    {
                        // An identifier row is stored per device, so a UDID is required.
                        if (string.IsNullOrWhiteSpace(deviceUdid))
                        {
                            // This check runs after the Contacts insert has already executed, with
                            // no transaction around the two statements. ArgumentException is not a
                            // SqliteException, so it reaches the caller unwrapped.
                            throw new ArgumentException(
                                "DeviceUdid is required when inserting a contact with an identifier.",
                                nameof(deviceUdid));
                        }

                        // A second command is used for the identifier row. It runs only when the
                        // contact has a non-blank Identifier and a device UDID was supplied.
                        using (var identifierCommand = _connection.CreateCommand())
                        {
                            // INSERT OR REPLACE lets a repeated call for the same key replace the
                            // earlier identifier row instead of failing. Which columns count as
                            // that key is set by the schema.
                            identifierCommand.CommandText = @"
                    INSERT OR REPLACE INTO ContactIdentifiers (ContactId, Identifier, IdentifierType, IsPrimary, DeviceUdid)
                    VALUES (@ContactId, @Identifier, @IdentifierType, @IsPrimary, @DeviceUdid)";

                            identifierCommand.Parameters.AddWithValue("@ContactId", contact.ContactId);
                            identifierCommand.Parameters.AddWithValue("@Identifier", contact.Identifier);

                            // Determine identifier type from format
                            var identifierType = contact.Identifier.Contains('@') ? "email" : "phone";
                            identifierCommand.Parameters.AddWithValue("@IdentifierType", identifierType);
                            // Each identifier written by this method is marked primary, since a
                            // contact here carries only the single Identifier value.
                            identifierCommand.Parameters.AddWithValue("@IsPrimary", 1);
                            // The device UDID is stored with the row, so the same identifier can
                            // be recorded once per device.
                            identifierCommand.Parameters.AddWithValue("@DeviceUdid", deviceUdid);

                            await identifierCommand.ExecuteNonQueryAsync();
                        }
                    }
                }
            }
            catch (SqliteException ex)
            {
                // Covers failures of either statement. The contact id goes into the message, and
                // the original error is kept as the inner exception.
                throw new InvalidOperationException($"Failed to insert contact {contact.ContactId}.", ex);
            }
        }

        /// <summary>
        /// Returns the contact with the supplied <paramref name="contactId"/>, skipping
        /// soft-deleted rows, or null when none matches.
        /// </summary>
        public async Task<Service.Models.Contact?> GetContactAsync(string contactId)
        {
            // Blank ids are rejected before querying, as in the other lookups.
            if (string.IsNullOrWhiteSpace(contactId))
            {
                throw new ArgumentException("Contact ID cannot be null or whitespace.", nameof(contactId));
            }

            ThrowIfDisposed();

            using var command = _connection.CreateCommand();
            // Soft-deleted contacts are excluded, so a deleted contact comes back as null.
            // IsAddressBook and PhotoData are stored but not selected.
            command.CommandText = @"
        SELECT ContactId, DisplayName, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, Identifier
        FROM Contacts
        WHERE ContactId = @ContactId AND IsDeleted = 0;
    ";
            command.Parameters.AddWithValue("@ContactId", contactId);

            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return MessageDatabaseMapper.ReadContact(reader);
            }

            return null;
        }

        /// <summary>
        /// Returns the contact whose <c>Identifier</c> (phone number or email) equals
        /// <paramref name="identifier"/>, skipping soft-deleted rows, or null when none matches.
        /// </summary>
        public async Task<Service.Models.Contact?> GetContactByIdentifierAsync(string identifier)
        {
            // Blank identifiers are rejected up front.
            if (string.IsNullOrWhiteSpace(identifier))
            {
                throw new ArgumentException("Contact identifier cannot be null or whitespace.", nameof(identifier));
            }

            ThrowIfDisposed();

            using var command = _connection.CreateCommand();
            // Matches the Identifier column with SQL equality, so "+15550100" and "15550100" are
            // different values. If several live contacts share an identifier, the first row SQLite
            // returns is the one mapped.
            command.CommandText = @"
        SELECT ContactId, DisplayName, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, Identifier
        FROM Contacts
        WHERE Identifier = @Identifier AND IsDeleted = 0;
    ";
            command.Parameters.AddWithValue("@Identifier", identifier);

            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return MessageDatabaseMapper.ReadContact(reader);
            }

            return null;
        }

        /// <summary>
        /// Inserts an attachment row with UPSERT semantics (ON CONFLICT… with a change-detection
        /// WHERE-guard) so re-running after an incremental re-extraction is a no-change no-op.
        /// </summary>
        public async Task InsertAttachmentAsync(Service.Models.Attachment attachment)
        {
            // Null attachments are rejected before the disposed check, like the other writers.
            if (attachment == null)
            {
                throw new ArgumentNullException(nameof(attachment));
            }

            ThrowIfDisposed();

            try
            {
                using (var command = _connection.CreateCommand())
                {
                    // Upsert keyed on AttachmentId. The update fires only when FilePath, FileSize
                    // or IsDeleted differs, so a change to any other column, such as Width, is not
                    // applied on its own. FilePath uses IS NOT, so a NULL stored against a new
                    // path counts as a change. Unlike messages, DeletedAt is overwritten with the
                    // incoming value every time the guard passes.
                    command.CommandText = @"
        INSERT INTO Attachments
            (AttachmentId, MessageId, FilePath, FileName, MimeType, FileSize, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, AttachmentType, Width, Height, RotatedWidth, RotatedHeight, Rotation, IsSticker, EmojiImageShortDescription, Uti, IsLivePhoto, IsLivePhotoAuto, HasVitality, LivePhotoVariation)
        VALUES
            (@AttachmentId, @MessageId, @FilePath, @FileName, @MimeType, @FileSize, @IsDeleted, @DeletedAt, @CreatedAt, @UpdatedAt, @AttachmentType, @Width, @Height, @RotatedWidth, @RotatedHeight, @Rotation, @IsSticker, @EmojiImageShortDescription, @Uti, @IsLivePhoto, @IsLivePhotoAuto, @HasVitality, @LivePhotoVariation)
        ON CONFLICT(AttachmentId) DO UPDATE SET
            MessageId = excluded.MessageId,
            FilePath = excluded.FilePath,
            FileName = excluded.FileName,
            MimeType = excluded.MimeType,
            FileSize = excluded.FileSize,
            IsDeleted = excluded.IsDeleted,
            DeletedAt = excluded.DeletedAt,
            -- UpdatedAt intentionally excluded - only set on INSERT, not UPDATE (prevents spurious updates during re-extraction)
            AttachmentType = excluded.AttachmentType,
            Width = excluded.Width,
            Height = excluded.Height,
            RotatedWidth = excluded.RotatedWidth,
            RotatedHeight = excluded.RotatedHeight,
            Rotation = excluded.Rotation,
            IsSticker = excluded.IsSticker,
            EmojiImageShortDescription = excluded.EmojiImageShortDescription,
            Uti = excluded.Uti,
            IsLivePhoto = excluded.IsLivePhoto,
            IsLivePhotoAuto = excluded.IsLivePhotoAuto,
            HasVitality = excluded.HasVitality,
            LivePhotoVariation = excluded.LivePhotoVariation
        WHERE
            -- Optimized WHERE clause: Only check fields that commonly change
            -- MessageId, FileName, MimeType, AttachmentType never change after insertion
            -- Reduces re-extraction overhead from 13 comparisons to 3 comparisons per row
            Attachments.FilePath IS NOT excluded.FilePath
            OR Attachments.FileSize != excluded.FileSize
            OR Attachments.IsDeleted != excluded.IsDeleted;
    ";
                    // Add parameters
                    MessageDatabaseMapper.AddAttachmentParameters(command, attachment);
                    // The attachment row is written on its own. The message's denormalized
                    // attachment columns are not touched here and are filled by a separate step.
                    await command.ExecuteNonQueryAsync();
                }
            }
            catch (SqliteException ex)
            {
                // The attachment id goes into the message, and the original SQLite error is kept
                // as the inner exception.
                throw new InvalidOperationException($"Failed to insert attachment {attachment.AttachmentId}.", ex);
            }
        }

        /// <summary>
        /// Returns the non-deleted attachments attached to <paramref name="messageId"/>,
        /// or an empty list when the message has no attachments.
        /// </summary>
        public async Task<List<Service.Models.Attachment>> GetAttachmentsByMessageAsync(string messageId)
        {
            // Blank message ids are rejected before querying.
            if (string.IsNullOrWhiteSpace(messageId))
            {
                throw new ArgumentException("Message ID cannot be null or whitespace.", nameof(messageId));
            }

            ThrowIfDisposed();

            var attachments = new List<Service.Models.Attachment>();

            using var command = _connection.CreateCommand();
            // Only attachments not marked deleted are returned, in whatever order SQLite yields,
            // since there is no ORDER BY. A message with no live attachments gives an empty list,
            // not null.
            command.CommandText = @"
        SELECT AttachmentId, MessageId, FilePath, FileName, MimeType, FileSize, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, AttachmentType, Width, Height, RotatedWidth, RotatedHeight, Rotation, IsSticker, EmojiImageShortDescription, Uti, IsLivePhoto, IsLivePhotoAuto, HasVitality, LivePhotoVariation
        FROM Attachments
        WHERE MessageId = @MessageId AND IsDeleted = 0;
    ";
            command.Parameters.AddWithValue("@MessageId", messageId);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                attachments.Add(MessageDatabaseMapper.ReadAttachment(reader));
            }

            return attachments;
        }

        /// <summary>
        /// Shared guard used by every query and write method, so use after Dispose fails with a
        /// clear exception instead of an error from the closed connection.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(MessageDatabase));
            }
        }

        /// <summary>
        /// Dispose can be called more than once. Only the first call closes the connection, and
        /// later calls just skip the body.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                // Closes and releases the shared connection. Any commands or readers still open on
                // it cannot be used after this.
                _connection?.Dispose();
                // The flag is set after the connection is released, so ThrowIfDisposed starts
                // rejecting calls from this point on.
                _disposed = true;
            }
            // Tells the runtime that no finalization is needed for this instance, the standard
            // call at the end of Dispose.
            GC.SuppressFinalize(this);
        }
    }
}
