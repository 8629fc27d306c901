/*
 * Upserts conversations into the Chats table and reads them back, one at a time or a page at a
 * time, from the vw_ChatWithDisplayName view. BulkInsertAsync validates its input, copies it to a
 * list and opens one transaction on the pooled connection. It passes the list in chunks to
 * InsertBatchAsync, which runs one upsert per conversation and returns how many succeeded.
 * GetPagedAsync builds its WHERE and ORDER BY clauses from the sort order, cursor and search text,
 * and asks for one extra row to learn whether another page exists.
 */
using Microsoft.Data.Sqlite;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// Repository for chat database operations with SQLite connection pooling
/// </summary>
public sealed class ChatRepository(
    IDeviceContextAccessor contextAccessor,
    IScopedConnectionFactory connectionFactory,
    ILogger<ChatRepository> logger)
    : Repository(contextAccessor, connectionFactory, logger, nameof(ChatRepository)), IChatRepository
{
    /// <summary>
    /// Limits how many conversations each InsertBatchAsync call gets; every row is still its own
    /// command, and all chunks share one transaction.
    /// </summary>
    private const int MaxBatchSize = 1000;

    /// <inheritdoc/>
    [LogException]
    public async Task<int> BulkInsertAsync(string udid, IEnumerable<Conversation> conversations)
    {
        if (string.IsNullOrWhiteSpace(udid))
        {
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
        }

        ArgumentNullException.ThrowIfNull(conversations);

        // Materialised once so that Count and Chunk do not enumerate the caller's sequence twice.
        List<Conversation> conversationList = [.. conversations];

        if (conversationList.Count == 0)
        {
            LogDebug(Device, "No chats to insert");

            return 0;
        }

        try
        {
            // Get pooled connection asynchronously
            SqliteConnection? connection = await GetConnectionAsync();

            LogInfo(Device, "Starting bulk insert of {Count} chats", conversationList.Count);

            // One transaction spans every chunk, so nothing is visible until the commit and a
            // propagating failure undoes all chunks together.
            int totalInserted = 0;
            using SqliteTransaction transaction = connection.BeginTransaction();

            try
            {
                // Process in batches
                foreach (Conversation[]? batch in conversationList.Chunk(MaxBatchSize))
                {
                    // For example, 2,500 conversations give chunks of 1,000, 1,000 and 500, and
                    // the three returned counts are summed here.
                    int batchInserted = await InsertBatchAsync(connection, batch, transaction);

                    totalInserted += batchInserted;
                    LogDebug(Device, "Inserted batch of {Count} chats", batchInserted);
                }

                // Reached even when some rows were skipped, because InsertBatchAsync swallows
                // per-row SqliteExceptions; only other exceptions reach the rollback.
                await transaction.CommitAsync();

                LogInfo(Device, "Bulk insert completed. Inserted {Count} chats", totalInserted);

                return totalInserted;
            }
            catch
            {
                // Rolls back every chunk written so far, not just the failing one, before the
                // original exception is rethrown to the outer handlers.
                await transaction.RollbackAsync();

                throw;
            }
        }
        catch (SqliteException ex)
        {
            // SqliteException is caught before the general Exception so database errors get their
            // own log message; both handlers rethrow with the original stack.
            LogException(ex, Device, "Database error during bulk chat insert");
            throw;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Unexpected error during bulk chat insert");
            throw;
        }
    }

    /// <summary>
    /// Inserts a batch of chats within a transaction
    /// </summary>
    private async Task<int> InsertBatchAsync(
        SqliteConnection connection,
        IEnumerable<Conversation> batch,
        SqliteTransaction transaction)
    {
        int insertedCount = 0;

        foreach (Conversation conversation in batch)
        {
            // On an existing ChatId the upsert keeps a custom name. For example, a stored "Family"
            // with HasCustomName 1 and an incoming "Alice, Bob" with HasCustomName 0 keeps
            // "Family", and MAX(1,0) leaves the flag at 1. With NameRemoved 1 the incoming "Alice,
            // Bob" wins and the flag drops to 0. Placeholder names such as 'Unknown Contact' never
            // replace a stored name.
            try
            {
                using SqliteCommand command = new(@"
        INSERT INTO Chats
            (ChatId, DisplayName, IsGroup, ParticipantCount, CreatedAt, UpdatedAt, LastMessageContent, LastMessageDate, LastMessageIsIMessage, LastMessageType, LastMessageServiceType, LastMessageHasAttachment, HasCustomName)
        VALUES
            (@ChatId, @DisplayName, @IsGroup, @ParticipantCount, @CreatedAt, @UpdatedAt, @LastMessageContent, @LastMessageDate, @LastMessageIsIMessage, @LastMessageType, @LastMessageServiceType, @LastMessageHasAttachment, @HasCustomName)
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
                WHEN excluded.DisplayName IS NOT NULL AND excluded.DisplayName != '' AND excluded.DisplayName != 'Unknown Conversation' AND excluded.DisplayName != 'Unknown Contact'
                THEN excluded.DisplayName
                ELSE Chats.DisplayName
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
            UpdatedAt = excluded.UpdatedAt,
            -- #2548: NULL from the chat-extraction stage means UNKNOWN, not NONE. That stage
            -- (ExtractingChatsStateHandler) builds every Conversation with LastMessage* = null
            -- because messages have not been extracted yet, so an unconditional
            -- `= excluded.LastMessageDate` WIPES the denormalized values a previous run wrote.
            -- Within one extraction that was harmless (denormalization repopulates afterwards), but a
            -- run that re-upserts chats and never reaches Extracting_Denormalization leaves them
            -- permanently NULL — the observed 2,613-chat wipe. COALESCE preserves the existing value
            -- when the incoming row carries NULL; denormalization remains the sole authority that
            -- sets real last-message values.
            LastMessageContent = COALESCE(excluded.LastMessageContent, Chats.LastMessageContent),
            LastMessageDate = COALESCE(excluded.LastMessageDate, Chats.LastMessageDate),
            LastMessageIsIMessage = COALESCE(excluded.LastMessageIsIMessage, Chats.LastMessageIsIMessage),
            LastMessageType = COALESCE(excluded.LastMessageType, Chats.LastMessageType),
            LastMessageServiceType = COALESCE(excluded.LastMessageServiceType, Chats.LastMessageServiceType),
            LastMessageHasAttachment = COALESCE(excluded.LastMessageHasAttachment, Chats.LastMessageHasAttachment);
    ", connection);

                // The command must join the caller's transaction so its write is committed or
                // rolled back with the rest of the bulk insert.
                command.Transaction = transaction;
                command.Parameters.AddWithValue("@ChatId", conversation.ChatId);
                command.Parameters.AddWithValue("@DisplayName", conversation.DisplayName);
                command.Parameters.AddWithValue("@IsGroup", conversation.IsGroup ? 1 : 0);
                command.Parameters.AddWithValue("@ParticipantCount", conversation.ParticipantCount);
                // The "O" round-trip format stores dates as ISO 8601 text; GetPagedAsync formats
                // its cursor the same way so the two compare as strings.
                command.Parameters.AddWithValue("@CreatedAt", conversation.CreatedAt.ToString("O"));
                command.Parameters.AddWithValue("@UpdatedAt", conversation.UpdatedAt.ToString("O"));
                // Missing last-message values are sent as DBNull, so the COALESCE clauses in the
                // upsert keep whatever the row already holds.
                command.Parameters.AddWithValue("@LastMessageContent", (object?)conversation.LastMessageContent ?? DBNull.Value);
                command.Parameters.AddWithValue("@LastMessageDate", (object?)conversation.LastMessageDate?.ToString("O") ?? DBNull.Value);
                // A nested conditional maps the nullable bool to NULL when it has no value,
                // otherwise to 1 or 0.
                command.Parameters.AddWithValue("@LastMessageIsIMessage", conversation.LastMessageIsIMessage.HasValue ? conversation.LastMessageIsIMessage.Value ? 1 : 0 : DBNull.Value);
                command.Parameters.AddWithValue("@LastMessageType", (object?)conversation.LastMessageType ?? DBNull.Value);
                command.Parameters.AddWithValue("@LastMessageServiceType", (object?)conversation.LastMessageServiceType ?? DBNull.Value);
                command.Parameters.AddWithValue("@LastMessageHasAttachment", conversation.LastMessageHasAttachment.HasValue ? conversation.LastMessageHasAttachment.Value ? 1 : 0 : DBNull.Value);
                command.Parameters.AddWithValue("@HasContact", conversation.HasContact ? 1 : 0);
                command.Parameters.AddWithValue("@HasCustomName", conversation.HasCustomName ? 1 : 0);
                // NameRemoved is not a stored column; it only chooses the branches of the
                // DisplayName and HasCustomName CASE expressions.
                command.Parameters.AddWithValue("@NameRemoved", conversation.NameRemoved ? 1 : 0);

                await command.ExecuteNonQueryAsync();

                // Counts each statement that ran without error, whether it inserted a new row or
                // updated an existing ChatId.
                insertedCount++;
            }
            catch (SqliteException ex)
            {
                // Log and continue (resilient)
                LogException(ex, Device, "Failed to insert chat {ChatId}, skipping", conversation.ChatId);
            }
        }

        // The count excludes rows skipped because of a SqliteException; BulkInsertAsync adds it to
        // its running total.
        return insertedCount;
    }

    /// <inheritdoc/>
    [LogException]
    public async Task<Conversation?> GetByIdAsync(string udid, string chatId)
    {
        if (string.IsNullOrWhiteSpace(udid))
        {
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
        }

        if (string.IsNullOrWhiteSpace(chatId))
        {
            throw new ArgumentException("Chat ID cannot be null or whitespace", nameof(chatId));
        }

        try
        {
            SqliteConnection? connection = await GetConnectionAsync();
            using SqliteCommand command = new(@"
        SELECT ChatId, DisplayName, IsGroup, ParticipantCount, CreatedAt, UpdatedAt, LastMessageContent, LastMessageDate, LastMessageIsIMessage, LastMessageType, LastMessageServiceType, LastMessageHasAttachment
        FROM vw_ChatWithDisplayName
        WHERE ChatId = @ChatId;
    ", connection);

            command.Parameters.AddWithValue("@ChatId", chatId);

            // The lookup uses the view rather than the Chats table, so DisplayName comes from the
            // view's own column.
            return await ExecuteSingleAsync(
                command,
                nameof(GetByIdAsync),
                reader => Mappers.ConversationMapper.MapConversation(reader));
        }
        catch (SqliteException ex)
        {
            LogException(ex, Device, "Database error while retrieving chat by ID: {ChatId}", chatId);
            throw;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Unexpected error while retrieving chat by ID: {ChatId}", chatId);
            throw;
        }
    }

    /// <inheritdoc/>
    [LogException]
    public async Task<(IEnumerable<Conversation> chats, bool hasMore)> GetPagedAsync(
        string udid,
        int pageSize = 50,
        DateTime? cursor = null,
        string sortOrder = "MostRecent",
        string? searchText = null,
        string? afterName = null)
    {
        if (string.IsNullOrWhiteSpace(udid))
        {
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
        }

        // Bounds the page to 1–200 rows before any database work.
        if (pageSize < 1 || pageSize > 200)
        {
            throw new ArgumentException($"Page size must be between 1 and {200}", nameof(pageSize));
        }

        try
        {
            SqliteConnection? connection = await GetConnectionAsync();

            // Build cursor condition based on sort order: the alphabetic page continues after the
            // last name seen, as the date cursor continues after the last date.
            string cursorCondition = afterName != null && sortOrder == "Alphabetic"
                ? "AND DisplayName > @AfterName"
                : "";

            // In MostRecent order a date cursor replaces the alphabetic condition, so at most one
            // cursor condition enters the query. Rows whose LastMessageDate is NULL fail this
            // comparison and appear only on a page fetched without a cursor.
            if (cursor.HasValue && sortOrder == "MostRecent")
            {
                cursorCondition = "AND LastMessageDate < @Cursor";
            }

            // Build search condition with wildcard escaping
            string searchCondition = !string.IsNullOrWhiteSpace(searchText)
                ? "AND DisplayName LIKE @SearchText ESCAPE '\\'"
                : "";

            // Query the vw_ChatWithDisplayName view
            string query = $@"
                SELECT ChatId, DisplayName, IsGroup, ParticipantCount, CreatedAt, UpdatedAt,
                       LastMessageContent, LastMessageDate, LastMessageIsIMessage,
                       LastMessageType, LastMessageServiceType, LastMessageHasAttachment
                FROM vw_ChatWithDisplayName
                WHERE 1=1
                {cursorCondition}
                {searchCondition}
                {(sortOrder == "Alphabetic" ? "ORDER BY DisplayName ASC" : "ORDER BY CASE WHEN LastMessageDate IS NULL THEN 1 ELSE 0 END ASC, LastMessageDate DESC")}
                LIMIT @Limit";

            using SqliteCommand command = new(query, connection);
            // Asking for pageSize + 1 rows shows whether another page exists without a separate
            // COUNT query.
            command.Parameters.AddWithValue("@Limit", pageSize + 1);

            // A cursor is bound whenever it is supplied, even under the Alphabetic order, where
            // the query text does not reference it.
            if (cursor.HasValue)
            {
                command.Parameters.AddWithValue("@Cursor", cursor.Value.ToString("O"));
            }

            if (afterName != null)
            {
                command.Parameters.AddWithValue("@AfterName", afterName);
            }

            // Backslashes are doubled first so the escapes added for % and _ are not doubled
            // again. For example, 50%_off becomes 50\%\_off and is bound as %50\%\_off%, a
            // substring match with the wildcards taken literally.
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // Escape wildcard characters in search text
                string escapedSearch = searchText
                    .Replace("\\", "\\\\")
                    .Replace("%", "\\%")
                    .Replace("_", "\\_");
                command.Parameters.AddWithValue("@SearchText", $"%{escapedSearch}%");
            }

            List<Conversation> conversations = await ExecuteReaderAsync(
                command,
                nameof(GetPagedAsync),
                reader => Mappers.ConversationMapper.MapConversation(reader));

            // For example, with pageSize 50 a result of 51 rows sets hasMore and drops the 51st,
            // so the caller gets 50 rows; 50 or fewer rows means this is the last page.
            bool hasMore = conversations.Count > pageSize;
            if (hasMore)
            {
                conversations.RemoveAt(conversations.Count - 1);
            }

            // The logged count is taken after the extra row has been removed.
            LogDebug(Device, "Retrieved {Count} chats (HasMore: {HasMore})", conversations.Count, hasMore);

            return (conversations, hasMore);
        }
        catch (SqliteException ex)
        {
            LogException(ex, Device, "Database error while retrieving paged chats");
            throw;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Unexpected error while retrieving paged chats");
            throw;
        }
    }

    /// <summary>
    /// Closes and disposes the pooled connection
    /// </summary>
    public async Task CloseConnectionAsync()
    {
        // Delegates to the base repository, which owns the pooled connection that the other
        // methods reuse.
        await base.CloseConnectionAsync();
    }
}
