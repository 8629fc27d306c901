using Microsoft.Data.Sqlite;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// Manages ContactIdentifiers table operations
/// </summary>
internal class ContactIdentifierManager(
    ILogger<ContactIdentifierManager> logger)
    : ComponentBase(logger, "ContactIds")
{
    private const int MaxBatchSize = 1000;

    /// <summary>
    /// Bulk inserts multiple contact identifiers with transaction support for performance
    /// </summary>
    /// <param name="connection">Database connection</param>
    /// <param name="udid">Device unique identifier</param>
    /// <param name="identifiers">Collection of contact identifiers to insert</param>
    /// <returns>Number of identifiers successfully inserted</returns>
    public async Task<int> BulkInsertAsync(SqliteConnection connection, string udid, IEnumerable<ContactIdentifier> identifiers)
    {
        // The connection belongs to the caller and must already be open. This method starts and
        // ends its own transaction on it but never opens or disposes it.
        if (connection == null)
        {
            throw new ArgumentNullException(nameof(connection));
        }

        if (string.IsNullOrWhiteSpace(udid))
        {
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
        }

        if (identifiers == null)
        {
            throw new ArgumentNullException(nameof(identifiers));
        }

        List<ContactIdentifier> identifierList = [.. identifiers];
        if (identifierList.Count == 0)
        {
            LogDebug("No contact identifiers to insert");

            return 0;
        }

        LogInfo("Starting bulk insert of {Count} contact identifiers for device {UDID}", identifierList.Count, udid);

        int totalInserted = 0;
        // A single transaction covers every batch. Unlike the chat insert, one failing row is not
        // skipped: any exception rolls back all identifiers and is rethrown.
        using (SqliteTransaction transaction = connection.BeginTransaction())
        {
            try
            {
                // Process in batches
                foreach (ContactIdentifier[]? batch in identifierList.Chunk(MaxBatchSize))
                {
                    foreach (ContactIdentifier identifier in batch)
                    {
                        using SqliteCommand command = new(@"
                INSERT OR REPLACE INTO ContactIdentifiers (Identifier, ContactId, IdentifierType, IsPrimary, DeviceUdid, CreatedAt)
                VALUES (@Identifier, @ContactId, @IdentifierType, @IsPrimary, @DeviceUdid, CURRENT_TIMESTAMP)", connection);

                        // INSERT OR REPLACE removes any row that conflicts on the table's unique
                        // keys and writes a fresh one. A re-inserted identifier therefore gets a
                        // new CreatedAt from CURRENT_TIMESTAMP.
                        command.Transaction = transaction;
                        command.Parameters.AddWithValue("@Identifier", identifier.Identifier);
                        command.Parameters.AddWithValue("@ContactId", identifier.ContactId);
                        command.Parameters.AddWithValue("@IdentifierType", identifier.IdentifierType);
                        command.Parameters.AddWithValue("@IsPrimary", identifier.IsPrimary ? 1 : 0);
                        command.Parameters.AddWithValue("@DeviceUdid", udid);

                        // SQLite reports one change for a replaced row as well as a new one, so
                        // the total counts rewritten identifiers too.
                        int rowsAffected = await command.ExecuteNonQueryAsync();
                        totalInserted += rowsAffected;
                    }

                    LogDebug("Inserted batch of contact identifiers");
                }

                await transaction.CommitAsync();

                LogInfo("Bulk insert completed. Inserted {Count} contact identifiers for device {UDID}", totalInserted, udid);

                return totalInserted;
            }
            catch
            {
                await transaction.RollbackAsync();

                throw;
            }
        }
    }

    /// <summary>
    /// Upserts contact identifiers from a contact to ensure ContactIdentifiers table stays in sync
    /// </summary>
    /// <param name="connection">Database connection</param>
    /// <param name="udid">Device unique identifier</param>
    /// <param name="contactId">Contact ID</param>
    /// <param name="identifier">The identifier value (phone or email)</param>
    /// <param name="transaction">Transaction to participate in</param>
    /// <returns>Task</returns>
    public async Task UpsertContactIdentifiersAsync(SqliteConnection connection, string udid, string contactId, string identifier, SqliteTransaction transaction)
    {
        // Validate required parameters
        if (connection == null)
        {
            throw new ArgumentNullException(nameof(connection));
        }

        if (string.IsNullOrWhiteSpace(udid))
        {
            throw new ArgumentException("UDID cannot be null or empty", nameof(udid));
        }

        if (string.IsNullOrWhiteSpace(contactId))
        {
            throw new ArgumentException("Contact ID cannot be null or empty", nameof(contactId));
        }

        if (transaction == null)
        {
            throw new ArgumentNullException(nameof(transaction));
        }

        // Insert/update the identifier in ContactIdentifiers table
        if (string.IsNullOrWhiteSpace(identifier))
        {
            // A blank identifier is a no-op. This check comes after the other argument checks, so
            // bad arguments still throw.
            return;
        }

        using SqliteCommand identifierCommand = new(@"
            INSERT OR REPLACE INTO ContactIdentifiers (Identifier, ContactId, IdentifierType, IsPrimary, DeviceUdid, CreatedAt)
            VALUES (@Identifier, @ContactId, @IdentifierType, @IsPrimary, @DeviceUdid, CURRENT_TIMESTAMP)", connection);

        // The command joins the caller's transaction. Committing or rolling back is left to the
        // caller.
        identifierCommand.Transaction = transaction;
        identifierCommand.Parameters.AddWithValue("@Identifier", identifier);
        identifierCommand.Parameters.AddWithValue("@ContactId", contactId);

        // Determine identifier type and if it's primary
        string identifierType = identifier.Contains('@') ? "email" : "phone";
        identifierCommand.Parameters.AddWithValue("@IdentifierType", identifierType);
        // Every identifier written here is marked primary.
        identifierCommand.Parameters.AddWithValue("@IsPrimary", 1); // The main identifier should be primary
        identifierCommand.Parameters.AddWithValue("@DeviceUdid", udid);

        await identifierCommand.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Deletes old identifiers that are no longer associated with the contact
    /// </summary>
    /// <param name="connection">Database connection</param>
    /// <param name="contactId">Contact ID</param>
    /// <param name="newIdentifier">The new identifier that should be kept</param>
    /// <param name="transaction">Transaction to participate in</param>
    /// <returns>Task</returns>
    public async Task DeleteOldIdentifiersAsync(SqliteConnection connection, string contactId, string newIdentifier, SqliteTransaction transaction)
    {
        // Validate required parameters
        if (connection == null)
        {
            throw new ArgumentNullException(nameof(connection));
        }

        if (string.IsNullOrWhiteSpace(contactId))
        {
            throw new ArgumentException("Contact ID cannot be null or empty", nameof(contactId));
        }

        // An empty keep-value throws rather than proceeding. Otherwise the delete would match
        // every identifier of the contact.
        if (string.IsNullOrWhiteSpace(newIdentifier))
        {
            throw new ArgumentException("New identifier cannot be null or empty", nameof(newIdentifier));
        }

        if (transaction == null)
        {
            throw new ArgumentNullException(nameof(transaction));
        }

        // Delete old identifiers that are no longer associated with this contact
        using SqliteCommand deleteCommand = new(@"
            DELETE FROM ContactIdentifiers
            WHERE ContactId = @ContactId AND Identifier != @NewIdentifier", connection);

        deleteCommand.Transaction = transaction;
        deleteCommand.Parameters.AddWithValue("@ContactId", contactId);
        deleteCommand.Parameters.AddWithValue("@NewIdentifier", newIdentifier);

        // This deletes every row for the contact except newIdentifier, regardless of DeviceUdid.
        // Paired with the upsert in the same transaction, it leaves the contact with that one
        // identifier.
        await deleteCommand.ExecuteNonQueryAsync();
    }
}
