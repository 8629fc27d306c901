/*
 * Writes and reads rows of the Chat_Contact table, which links chats to contacts, over the scoped
 * SQLite connection from the Repository base. BulkInsertAsync copies the input to a list and
 * splits it into chunks of MaxBatchSize. All chunks run in one transaction, and InsertBatchAsync
 * inserts each row on its own. The two read methods join Chat_Contact to Contacts, and also to
 * Chats for the photo lookup, and filter out deleted memberships and deleted contacts. Every
 * public method checks udid and its other arguments before it opens a connection.
 */
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Models;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Repositories.Mappers;
using Microsoft.Data.Sqlite;
using DbContact = WeltaVio.Service.Models.Contact;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// Repository for Chat_Contact entity database operations.
/// Handles CRUD operations for the chat-contact membership junction table using Microsoft.Data.Sqlite.
/// </summary>
public class ChatContactRepository : Repository, IChatContactRepository
{
    /// <summary>
    /// Rows per chunk; for example, 2500 rows run as chunks of 1000, 1000 and 500, all inside the
    /// same transaction.
    /// </summary>
    private const int MaxBatchSize = 1000;

    /// <summary>
    /// Initializes a new instance of the ChatContactRepository class.
    /// </summary>
    /// <param name="contextAccessor">The scope's resolved per-device identity.</param>
    /// <param name="connectionFactory">Factory for creating database connections.</param>
    /// <param name="logger">The logger instance.</param>
    public ChatContactRepository(IDeviceContextAccessor contextAccessor, IScopedConnectionFactory connectionFactory, ILogger<ChatContactRepository> logger)
        : base(contextAccessor, connectionFactory, logger, nameof(ChatContactRepository))
    {
    }

    /// <summary>
    /// Bulk inserts chat-contact membership rows with batch processing.
    /// ON CONFLICT DO NOTHING handles natural duplicate PK conflicts.
    /// </summary>
    [LogException]
    public async Task<int> BulkInsertAsync(string udid, IEnumerable<ChatContact> chatContacts)
    {
        if (string.IsNullOrWhiteSpace(udid))
        {
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
        }

        if (chatContacts == null)
        {
            throw new ArgumentNullException(nameof(chatContacts));
        }

        // Copying the input to a list once lets Count and Chunk reuse it without enumerating the
        // input again.
        var chatContactList = chatContacts.ToList();
        if (chatContactList.Count == 0)
        {
            LogDebug(Device, "No chat contacts to insert");
            // Empty input returns before any connection or transaction is opened.
            return 0;
        }

        try
        {
            var connection = await GetConnectionAsync();
            LogInfo(Device, "Starting bulk insert of {Count} chat contacts", chatContactList.Count);

            int totalInserted = 0;

            // One transaction covers every chunk, so the whole insert commits together or rolls
            // back together.
            using var transaction = connection.BeginTransaction();
            try
            {
                // Process in batches for better performance and memory usage
                foreach (var batch in chatContactList.Chunk(MaxBatchSize))
                {
                    var insertedCount = await InsertBatchAsync(connection, batch, transaction);
                    // Only rows that were actually written are counted; rows skipped by ON
                    // CONFLICT or by a failed insert add zero, so 2500 rows with 300 already
                    // present returns 2200.
                    totalInserted += insertedCount;
                    LogDebug(Device, "Inserted batch of {Count} chat contacts", insertedCount);
                }

                await transaction.CommitAsync();
                LogInfo(Device, "Bulk insert completed. Inserted {Count} chat contacts", totalInserted);
                return totalInserted;
            }
            catch (Exception)
            {
                // Runs for any exception that escapes the chunk loop or the commit; a row's
                // SqliteException does not reach here because InsertBatchAsync handles it.
                await transaction.RollbackAsync();
                throw;
            }
        }
        catch (SqliteException exception)
        {
            // Errors rethrown from the inner block are logged here once and then propagate to the
            // caller.
            LogException(exception, Device, "Database error during bulk chat contact insert");
            throw;
        }
        catch (Exception exception)
        {
            LogException(exception, Device, "Unexpected error during bulk chat contact insert");
            throw;
        }
    }

    /// <summary>
    /// Retrieves contacts that are members of a chat, via the Chat_Contact junction table.
    /// </summary>
    [LogException]
    public async Task<IEnumerable<DbContact>> GetContactsForChatAsync(string udid, string chatId)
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
            var connection = await GetConnectionAsync();

            // A row is returned only when both the membership and the contact are not deleted.
            using var command = new SqliteCommand(@"
        SELECT c.ContactId, c.DisplayName, c.IsDeleted, c.DeletedAt, c.CreatedAt, c.UpdatedAt, c.IsAddressBook, c.PhotoData
        FROM Chat_Contact cc
        INNER JOIN Contacts c ON cc.ContactId = c.ContactId
        WHERE cc.ChatId = @ChatId AND cc.IsDeleted = 0 AND c.IsDeleted = 0", connection);

            command.Parameters.AddWithValue("@ChatId", chatId);

            // The mapper builds contacts from exactly the columns selected above.
            var contacts = await ExecuteReaderAsync(command, "GetContactsForChatAsync", ContactMapper.MapContactWithoutIdentifier);

            LogDebug(Device, "Retrieved {Count} contacts for chat {ChatId}", contacts.Count, chatId);
            return contacts;
        }
        catch (SqliteException exception)
        {
            LogException(exception, Device, "Database error while retrieving contacts for chat {ChatId}", chatId);
            throw;
        }
        catch (Exception exception)
        {
            LogException(exception, Device, "Unexpected error while retrieving contacts for chat {ChatId}", chatId);
            throw;
        }
    }

    /// <summary>
    /// Resolves the ContactId whose cached photo represents a DIRECT (1:1) chat — the single other
    /// member's contact. Joins the Chats → Chat_Contact → Contacts chain, excluding group chats,
    /// deleted memberships, deleted contacts and contacts without a cached photo.
    /// Returns null for a group chat or when that member has no cached photo.
    /// </summary>
    [LogException]
    public async Task<string?> GetPhotoContactIdForChatAsync(string udid, string chatId,
        CancellationToken cancellationToken = default)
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
            var connection = await GetConnectionAsync();

            // Returns a row only if the chat exists, is not a group, and has a live member whose
            // contact is not deleted and has PhotoData; LIMIT 1 picks one such member.
            using var command = new SqliteCommand(@"
        SELECT ct.ContactId
        FROM Chats c
        JOIN Chat_Contact cc ON cc.ChatId = c.ChatId
        JOIN Contacts ct ON cc.ContactId = ct.ContactId
        WHERE c.ChatId = @ChatId
          AND c.IsGroup = 0
          AND cc.IsDeleted = 0
          AND ct.IsDeleted = 0
          AND ct.PhotoData IS NOT NULL
        LIMIT 1", connection);

            command.Parameters.AddWithValue("@ChatId", chatId);

            var photoContactId = await ExecuteSingleAsync(command, "GetPhotoContactIdForChatAsync",
                reader => reader.Get<string?>("ContactId"), cancellationToken);

            // Null covers several cases: an unknown chat, a group chat, or a chat with no live
            // member that has a photo.
            if (photoContactId == null)
            {
                LogDebug(Device, "No avatar-photo contact for chat {ChatId}", chatId);
            }

            return photoContactId;
        }
        catch (SqliteException exception)
        {
            // Only SqliteException is logged here; other exceptions propagate without a log entry
            // from this method.
            LogException(exception, Device, "Database error while resolving the photo contact for chat {ChatId}", chatId);
            throw;
        }
    }

    /// <summary>
    /// Inserts each row with its own command inside the caller's transaction and returns how many
    /// rows were actually written.
    /// </summary>
    private async Task<int> InsertBatchAsync(SqliteConnection connection, IEnumerable<ChatContact> batch, SqliteTransaction transaction)
    {
        var insertedCount = 0;

        foreach (var chatContact in batch)
        {
            try
            {
                using var command = new SqliteCommand(@"
        INSERT INTO Chat_Contact (ChatId, ContactId, IsDeleted, DeletedAt, CreatedAt, UpdatedAt)
        VALUES (@ChatId, @ContactId, @IsDeleted, @DeletedAt, @CreatedAt, @UpdatedAt)
        ON CONFLICT (ChatId, ContactId) DO NOTHING", connection);

                // Microsoft.Data.Sqlite requires a command to use the connection's pending
                // transaction; without this line ExecuteNonQueryAsync throws.
                command.Transaction = transaction;
                command.Parameters.AddWithValue("@ChatId", chatContact.ChatId);
                command.Parameters.AddWithValue("@ContactId", chatContact.ContactId);
                // IsDeleted is stored as the integer 1 or 0.
                command.Parameters.AddWithValue("@IsDeleted", chatContact.IsDeleted ? 1 : 0);
                // Dates are written as round-trip ISO 8601 text; a missing DeletedAt is stored as
                // NULL.
                command.Parameters.AddWithValue("@DeletedAt", chatContact.DeletedAt?.ToString("O") ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@CreatedAt", chatContact.CreatedAt.ToString("O"));
                command.Parameters.AddWithValue("@UpdatedAt", chatContact.UpdatedAt.ToString("O"));

                var rowsAffected = await command.ExecuteNonQueryAsync();
                // When ON CONFLICT skips an existing (ChatId, ContactId) pair, rowsAffected is 0,
                // so the row is not counted.
                if (rowsAffected > 0)
                {
                    insertedCount++;
                }
            }
            catch (SqliteException exception)
            {
                // A row that fails is logged and skipped, the shared transaction stays open, and
                // the remaining rows are still attempted.
                LogException(exception, Device, "Failed to insert chat contact ({ChatId}, {ContactId}), skipping", chatContact.ChatId, chatContact.ContactId);
            }
        }

        return insertedCount;
    }
}
