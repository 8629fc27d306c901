using Microsoft.Extensions.Logging;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Data;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Interfaces;
using Microsoft.Data.Sqlite;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// Repository for chat-level denormalization writes to the Chats table.
/// Handles updating DisplayName, LastMessage preview fields, and backfill correctness.
/// Does not touch the Messages table.
/// </summary>
public sealed class ChatDenormalizer : Repository, IChatDenormalizer
{
    public ChatDenormalizer(IDeviceContextAccessor contextAccessor, IScopedConnectionFactory connectionFactory, ILogger<ChatDenormalizer> logger)
        : base(contextAccessor, connectionFactory, logger, nameof(ChatDenormalizer))
    {
    }

    /// <summary>
    /// Denormalizes individual chat names using the single other contact's name.
    /// </summary>
    [LogException]
    public async Task<int> DenormalizeIndividualChatNamesAsync(string udid, CancellationToken cancellationToken)
    {
        // Picks any one member, with no ORDER BY and no IsDeleted filter on either membership or
        // contact. A member whose DisplayName is NULL falls back to 'Unknown Contact'. Direct
        // chats with no membership rows are left for the orphaned-name pass.
        return await ExecuteSqlAsync(
            @"
            UPDATE Chats SET DisplayName = COALESCE(
                (SELECT c.DisplayName
                FROM Chat_Contact cc
                JOIN Contacts c ON c.ContactId = cc.ContactId
                WHERE cc.ChatId = Chats.ChatId
                LIMIT 1),
                'Unknown Contact'
            )
            WHERE IsGroup = 0
              AND EXISTS (
                SELECT 1 FROM Chat_Contact cc
                WHERE cc.ChatId = Chats.ChatId
              )", cancellationToken, commandTimeout: 120);
    }

    /// <summary>
    /// Denormalizes orphaned 1-on-1 chat names from the last message sender.
    /// </summary>
    [LogException]
    public async Task<int> DenormalizeOrphanedChatNamesAsync(string udid, CancellationToken cancellationToken)
    {
        // Only direct chats with no membership rows and at least one non-deleted message are
        // touched. The newest message's sender names the chat; a sender with no contact row, or a
        // NULL name, gives 'Unknown Contact'.
        return await ExecuteSqlAsync(
            @"
            UPDATE Chats SET DisplayName = COALESCE(
                (SELECT c.DisplayName
                FROM Messages m
                JOIN Contacts c ON c.ContactId = m.SenderContactId
                WHERE m.ChatId = Chats.ChatId
                  AND m.IsDeleted = 0
                ORDER BY m.MessageDate DESC
                LIMIT 1),
                'Unknown Contact'
            )
            WHERE IsGroup = 0
              AND NOT EXISTS (
                SELECT 1 FROM Chat_Contact cc
                WHERE cc.ChatId = Chats.ChatId
              )
              AND EXISTS (
                SELECT 1 FROM Messages
                WHERE ChatId = Chats.ChatId AND IsDeleted = 0
              )", cancellationToken, commandTimeout: 120);
    }

    /// <summary>
    /// Denormalizes group chat names by joining the distinct member names.
    /// Only updates group chats (IsGroup = 1) without a custom name that have members; leaves chats
    /// with no Chat_Contact rows untouched.
    /// </summary>
    /// <param name="udid">The device UDID.</param>
    /// <param name="cancellationToken">Cancellation token to stop processing.</param>
    /// <returns>The number of chat rows updated.</returns>
    [LogException]
    public async Task<int> DenormalizeGroupChatNamesAsync(string udid, CancellationToken cancellationToken)
    {
        // Members with NULL names are skipped, so names "Bo" and "Al" yield "Al, Bo". When every
        // member name is NULL the concat is NULL and 'Unknown Group'; HasCustomName = 1 keeps a
        // user-set name.
        return await ExecuteSqlAsync(
            @"
            UPDATE Chats SET DisplayName = COALESCE(
                -- ORDER BY makes the GROUP_CONCAT order deterministic across plans/runs (#1790 Finding 3);
                -- without it SQLite's concat order is plan-dependent.
                (SELECT GROUP_CONCAT(c.DisplayName, ', ' ORDER BY c.DisplayName)
                FROM Chat_Contact cc_contact
                JOIN Contacts c ON c.ContactId = cc_contact.ContactId
                WHERE cc_contact.ChatId = Chats.ChatId
                AND c.DisplayName IS NOT NULL),
                'Unknown Group'
            )
            WHERE IsGroup = 1
              AND HasCustomName = 0
              AND EXISTS (SELECT 1 FROM Chat_Contact WHERE ChatId = Chats.ChatId)", cancellationToken, commandTimeout: 120);
    }

    /// <summary>
    /// Precomputes denormalized chat detail columns for chats that have messages.
    /// Processes chats in batches to enable progress reporting and cancellation.
    /// </summary>
    [LogException]
    public async Task<int> PopulateEnhancedChatListAsync(string udid, int batchSize,
        Func<int, int, Task>? progressCallback, CancellationToken cancellationToken)
    {
        return await WithConnectionAsync(async connection =>
        {
            // Step 1: Load all chat IDs that need the denormalized preview
            List<string> chatIds;
            await using (var cmd = connection.CreateCommand())
            {
                // Message types 2 and 3 are excluded here and in the batch update, so a chat whose
                // only messages are those types keeps its old preview fields.
                cmd.CommandText = @"
                SELECT DISTINCT c.ChatId
                FROM Chats c
                INNER JOIN Messages m ON m.ChatId = c.ChatId
                WHERE m.IsDeleted = 0 AND m.MessageType NOT IN (2, 3)
                ORDER BY c.ChatId";
                chatIds = await ExecuteReaderAsync(cmd, "PopulateEnhancedChatListAsync",
                    reader => reader.GetRequired<string>("ChatId"), cancellationToken);
            }

            var totalChats = chatIds.Count;
            // No eligible chats: returns before any transaction or progress callback.
            if (totalChats == 0)
            {
                return 0;
            }

            var processedChats = 0;
            var totalRowsUpdated = 0;

            // Step 2: Process in batches
            foreach (var batch in chatIds.Chunk(batchSize))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Build parameterized IN clause for this batch
                var parameterNames = batch.Select((_, index) => $"@p{index}").ToList();
                var inClause = string.Join(",", parameterNames);

                // The CTE ranks each chat's eligible messages newest first; rn = 1 is the latest.
                // Equal MessageDate values make the pick between them arbitrary. The EXISTS guard
                // stops chats without a ranked row being overwritten with NULLs.
                var batchSql = $@"
                    WITH LastMessages AS (
                        SELECT
                            m.ChatId,
                            m.MessageType,
                            m.ServiceType,
                            m.MessageDate,
                            CASE WHEN m.AttachmentCount > 0 THEN 1 ELSE 0 END AS HasAttachment,
                            {AttachmentPreviewSql.PreviewCaseExpression("m", includeGroupEventBranch: true, fallback: "[No content]")} AS ContentPreview,
                            ROW_NUMBER() OVER (PARTITION BY m.ChatId ORDER BY m.MessageDate DESC) AS rn
                        FROM Messages m
                        WHERE m.IsDeleted = 0
                          AND m.MessageType NOT IN (2, 3)
                          AND m.ChatId IN ({inClause})
                    )
                    UPDATE Chats
                    SET
                        LastMessageType = (SELECT MessageType FROM LastMessages WHERE ChatId = Chats.ChatId AND rn = 1),
                        LastMessageServiceType = (SELECT ServiceType FROM LastMessages WHERE ChatId = Chats.ChatId AND rn = 1),
                        LastMessageHasAttachment = (SELECT HasAttachment FROM LastMessages WHERE ChatId = Chats.ChatId AND rn = 1),
                        LastMessageContent = (SELECT ContentPreview FROM LastMessages WHERE ChatId = Chats.ChatId AND rn = 1),
                        LastMessageDate = (SELECT MessageDate FROM LastMessages WHERE ChatId = Chats.ChatId AND rn = 1)
                    WHERE Chats.ChatId IN ({inClause})
                      AND EXISTS (SELECT 1 FROM LastMessages WHERE ChatId = Chats.ChatId AND rn = 1)";

                // Each batch commits on its own, so cancellation or failure keeps earlier batches
                // and rolls back only the current one.
                await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
                try
                {
                    await using var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandTimeout = 120;
                    command.CommandText = batchSql;

                    // Add all chat IDs as named parameters
                    for (var i = 0; i < batch.Length; i++)
                    {
                        command.Parameters.AddWithValue(parameterNames[i], batch[i]);
                    }

                    var rowsUpdated = await command.ExecuteNonQueryAsync(cancellationToken);
                    totalRowsUpdated += rowsUpdated;

                    await transaction.CommitAsync(cancellationToken);
                }
                catch
                {
                    await transaction.RollbackAsync(cancellationToken);
                    throw;
                }

                // Progress counts chats examined, not rows updated, so the callback can reach the
                // total even when fewer rows changed.
                processedChats += batch.Length;

                if (progressCallback != null)
                {
                    await progressCallback(processedChats, totalChats);
                }
            }

            return totalRowsUpdated;
        });
    }

    /// <summary>
    /// Runs the shared backfill denormalization script against the Chats table.
    /// </summary>
    public async Task<int> ExecuteBackfillDenormalizationAsync(CancellationToken cancellationToken)
    {
        return await ExecuteSqlAsync(MessageDatabaseConstants.BackfillDenormalizationSql, cancellationToken,
            120);
    }

    /// <summary>
    /// Sets HasContact = 1 for all chats that have at least one non-deleted
    /// membership with a non-deleted address-book Contact, and 0 for all others.
    /// </summary>
    public async Task<int> BackfillHasContactAsync(string udid, CancellationToken cancellationToken)
    {
        // Recomputes every chat, clearing stale flags to 0 as well as setting 1. The trailing
        // semicolon ends the statement.
        return await ExecuteSqlAsync(
            @"
        UPDATE Chats
        SET HasContact = CASE
            WHEN EXISTS (
                SELECT 1
                FROM Chat_Contact cc
                JOIN Contacts ct ON cc.ContactId = ct.ContactId
                WHERE cc.ChatId = Chats.ChatId
                  AND cc.IsDeleted = 0
                  AND ct.IsDeleted = 0
                  AND ct.IsAddressBook = 1
            ) THEN 1
            ELSE 0
        END;
    ", cancellationToken, commandTimeout: 60);
    }

    /// <summary>
    /// Releases the current database connection for proper disposal.
    /// </summary>
    public async Task CloseConnectionAsync()
    {
        await base.CloseConnectionAsync();
    }
}
