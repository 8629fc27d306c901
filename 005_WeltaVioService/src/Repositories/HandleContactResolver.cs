/*
 * Builds one Contact for each readable row of the ios_handle table and writes Contacts rows for
 * those not yet stored. EnsureHandleContactsExistAsync runs four steps in order. It loads
 * ContactIdentifiers into a map keyed by normalized identifier. It picks a contact id for each
 * handle: the mapped id, a generated id, or a random GUID when the identifier is blank. It
 * batch-queries which ids already exist, then inserts the rest, plus identifier rows, in one
 * transaction. ResolveContactIdAsync is a separate single-handle lookup. Every step uses the
 * caller's connection, which the code never opens.
 */
using Microsoft.Data.Sqlite;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Utilities;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// Encapsulates the logic for resolving handle IDs to contact IDs.
/// Handles the creation of missing handle-based contacts when phone identifiers are not found.
/// </summary>
internal class HandleContactResolver : ComponentBase
{
    public HandleContactResolver(ILogger<HandleContactResolver> logger) : base(logger, "HandleResolver")
    {
    }

    /// <summary>
    /// Ensures that all handle records in a device have corresponding contacts.
    /// </summary>
    public async Task<Dictionary<long, Contact>> EnsureHandleContactsExistAsync(
        SqliteConnection connection,
        string udid,
        Device? device = null)
    {
        // The guards throw before any query runs, so bad arguments leave the database untouched.
        if (connection is null)
            throw new ArgumentNullException(nameof(connection));
        if (string.IsNullOrWhiteSpace(udid))
            throw new ArgumentException("UDID cannot be null or whitespace", nameof(udid));

        // Load all identifiers from ContactIdentifiers in WeltaVio
        var identifierToContactId = await LoadIdentifierMappingsAsync(connection);
        LogInfo(device, "Loaded {Count} normalized identifiers for matching on device {Udid}", identifierToContactId.Count, udid);
        var handleContacts = await LoadHandleContactMappingsAsync(connection, identifierToContactId, udid);
        LogInfo(device, "Loaded {Total} handle mappings for device {Udid}", handleContacts.Count, udid);

        // Find which contacts already exist (batch check to avoid N+1 queries)
        var existingContactIds = await GetExistingContactIdsAsync(connection, handleContacts);

        // Insert missing contacts in a transaction
        await InsertMissingContactsAsync(connection, handleContacts, existingContactIds, udid);

        // The result is keyed by handle ROWID and leaves out handles whose processing threw. For
        // every handle, including those whose contact already exists, DisplayName is built in
        // memory from the handle identifier rather than read from Contacts.
        return handleContacts;
    }

    /// <summary>
    /// Resolves a handle ID to its corresponding contact ID from the database.
    /// </summary>
    public async Task<string?> ResolveContactIdAsync(SqliteConnection connection, long handleId)
    {
        // Unlike the bulk path, this joins on the exact stored identifier text with no
        // normalization. A handle stored as a formatted phone can therefore return null here even
        // though EnsureHandleContactsExistAsync mapped it.
        if (connection is null)
            throw new ArgumentNullException(nameof(connection));

        await using var cmd = new SqliteCommand(
            @"
            SELECT ci.ContactId
            FROM ContactIdentifiers ci
            INNER JOIN ios_handle h ON ci.Identifier = h.id
            WHERE h.ROWID = @HandleId
            LIMIT 1", connection);
        cmd.Parameters.AddWithValue("@HandleId", handleId);

        // No matching row gives null from ExecuteScalarAsync, and the "as string" cast also turns
        // a DBNull or non-string value into null.
        return await cmd.ExecuteScalarAsync() as string;
    }

    #region Private Helper Methods

    private async Task<Dictionary<string, string>> LoadIdentifierMappingsAsync(
        SqliteConnection connection)
    {
        // Keys are normalized identifiers compared with the default ordinal comparer, so matching
        // depends entirely on the normalization.
        var identifierToContactId = new Dictionary<string, string>();

        // The ordering groups each contact's rows with its primary identifier first. Because the
        // first registration wins on a collision, the contact whose ContactId sorts lower keeps a
        // shared key. For example, if contacts "A" and "B" normalize to the same key, "A" is kept.
        await using var cmd = new SqliteCommand(
            @"
            SELECT ContactId, Identifier
            FROM ContactIdentifiers
            ORDER BY ContactId, IsPrimary DESC", connection);
        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            var contactId = reader.GetRequired<string>("ContactId");
            var identifier = reader.GetRequired<string>("Identifier");

            // Normalize at load time so handle ids stored in either E.164,
            // bare-digit, or mixed-case email form match a
            // ContactIdentifiers row stored in any compatible variant.
            try
            {
                var normalizedIdentifier = EntityKeyGenerator.NormalizeContactIdentifier(identifier);
                // When the same contact stores two variants that normalize alike, the duplicate is
                // skipped silently; only a clash between different contacts logs a warning.
                if (identifierToContactId.TryGetValue(normalizedIdentifier, out var existingContactId))
                {
                    // Two distinct contacts normalize to the same key;
                    // the first one registered is kept.
                    if (!string.Equals(existingContactId, contactId, StringComparison.Ordinal))
                    {
                        LogWarning(
                            "Normalized identifier collision: ContactId {ExistingContactId} (kept) and {CollidingContactId} share a normalized identifier. " +
                            "Messages for the colliding handle may be mis-attributed.",
                            existingContactId, contactId);
                    }
                    continue; // Keep the one already registered
                }
                identifierToContactId[normalizedIdentifier] = contactId;
            }
            catch (Exception ex)
            {
                // Only this row is dropped, so one unnormalizable identifier cannot stop the rest
                // of the mapping from loading.
                LogException(ex, "Failed to normalize an identifier of ContactId {ContactId}, skipping", contactId);
                continue;
            }
        }

        return identifierToContactId;
    }

    private async Task<Dictionary<long, Contact>> LoadHandleContactMappingsAsync(
        SqliteConnection connection,
        Dictionary<string, string> identifierToContactId,
        string udid)
    {
        var handleContacts = new Dictionary<long, Contact>();

        // Load all handle records
        await using var handleCmd = new SqliteCommand(
            "SELECT ROWID, id, service FROM ios_handle ORDER BY ROWID", connection);
        await using var handleReader = await handleCmd.ExecuteReaderAsync();

        while (await handleReader.ReadAsync())
        {
            // Starting at -1 means the catch block logs -1 when reading the ROWID itself failed.
            var handleId = -1L;
            try
            {
                handleId = handleReader.GetInt64(0);
                var handleIdentifier = handleReader.IsDBNull(1) ? null : handleReader.GetString(1);
                var service = handleReader.IsDBNull(2) ? null : handleReader.GetString(2);

                // Determine if we have a matching contact
                string contactId;
                string? displayName;

                // Whitespace-only identifiers take the same path as missing ones.
                if (!string.IsNullOrWhiteSpace(handleIdentifier))
                {
                    // Normalize both sides of the comparison; the handle id in chat.db can be
                    // raw user input (formatted phone, uppercase email) while ContactIdentifiers
                    // stores the same value in either form.
                    var normalizedHandleId = EntityKeyGenerator.NormalizeContactIdentifier(handleIdentifier);

                    // Check if this identifier maps to a known contact
                    if (identifierToContactId.TryGetValue(normalizedHandleId, out var mappedContactIdFromDb))
                    {
                        // Valid handle with a known contact
                        contactId = mappedContactIdFromDb;
                        // The raw handle text, not its normalized form, becomes both Identifier
                        // and DisplayName.
                        displayName = handleIdentifier;
                    }
                    else
                    {
                        // Valid handle, but no known contact - generate a valid ContactId
                        contactId = EntityKeyGenerator.GenerateContactId(identifier: handleIdentifier);
                        displayName = handleIdentifier;
                    }
                }
                else
                {
                    // Unknown handle or no identifier - generate sentinel contact
                    contactId = Guid.NewGuid().ToString();
                    // A fresh GUID is drawn for each blank handle on every call. The "Unknown ("
                    // prefix is what InsertMissingContactsAsync checks to avoid writing an
                    // identifier row. With a null service the name is "Unknown (unknown)".
                    displayName = $"Unknown ({service ?? "unknown"})";
                }

                // ROWID is unique in the reader, so each handle is assigned exactly once.
                handleContacts[handleId] = new Contact
                {
                    ContactId = contactId,
                    Identifier = displayName,
                    DisplayName = displayName,
                    IsDeleted = false,
                    DeletedAt = null,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };
            }
            catch (Exception ex)
            {
                // Never let one malformed handle abort the whole batch.
                LogException(ex, "Failed to process handle record {HandleId}, skipping", handleId);
                // A skipped handle is simply absent from the returned dictionary, and callers must
                // expect that gap.
                continue;
            }
        }

        return handleContacts;
    }

    private async Task<HashSet<string>> GetExistingContactIdsAsync(
        SqliteConnection connection,
        Dictionary<long, Contact> handleContacts)
    {
        // Several handles can map to one contact, so ids are de-duplicated before building IN
        // lists.
        var contactIdsToCheck = handleContacts.Values.Select(c => c.ContactId).Distinct().ToList();
        var existingContactIds = new HashSet<string>();

         // Batch check to avoid N+1 queries
        foreach (var batch in contactIdsToCheck.Chunk(500))
        {
            // Chunking at 500 keeps each statement under SQLite's limit on host parameters.
            // Placeholder names restart at @id0 in every batch. For example, 1200 ids run as
            // batches of 500, 500 and 200. An empty handle map runs no query and returns an empty
            // set.
            var placeholders = string.Join(",", batch.Select((id, index) => $"@id{index}"));
            var checkSql = $"SELECT ContactId FROM Contacts WHERE ContactId IN ({placeholders})";

            await using var checkCmd = new SqliteCommand(checkSql, connection);
            for (int i = 0; i < batch.Length; i++)
            {
                checkCmd.Parameters.AddWithValue($"@id{i}", batch[i]);
            }

            // The reader and command are declared inside the loop, so each batch's resources are
            // disposed before the next batch starts.
            await using var checkReader = await checkCmd.ExecuteReaderAsync();
            while (await checkReader.ReadAsync())
            {
                existingContactIds.Add(checkReader.GetString(0));
            }
        }

        return existingContactIds;
    }

    private async Task InsertMissingContactsAsync(
        SqliteConnection connection,
        Dictionary<long, Contact> handleContacts,
        HashSet<string> existingContactIds,
        string udid)
    {
        // DistinctBy keeps the first contact per ContactId in dictionary order. When several
        // handles share an id, only that first handle's text is written as a Contacts row and an
        // identifier.
        var missingContactsToInsert = handleContacts.Values
            .Where(c => !existingContactIds.Contains(c.ContactId))
            .DistinctBy(c => c.ContactId)
            .ToList();

        // Returning early avoids opening a transaction when nothing is missing.
        if (missingContactsToInsert.Count == 0)
        {
            LogDebug("All {Count} handle contacts already exist for device {Udid}", handleContacts.Count, udid);
            return;
        }

        // Microsoft.Data.Sqlite requires each command run during an open transaction to have its
        // Transaction property set. Each command below sets it explicitly.
        await using var transaction = connection.BeginTransaction();
        try
        {
            int inserted = 0;
            foreach (var contact in missingContactsToInsert)
            {
                // Insert the Contact
                await using var insertCmd = new SqliteCommand(
                    @"
                INSERT OR IGNORE INTO Contacts (ContactId, DisplayName, IsDeleted, DeletedAt, CreatedAt, UpdatedAt)
                VALUES (@ContactId, @DisplayName, @IsDeleted, @DeletedAt, @CreatedAt, @UpdatedAt)", connection);

                insertCmd.Transaction = transaction;
                insertCmd.Parameters.AddWithValue("@ContactId", contact.ContactId);
                insertCmd.Parameters.AddWithValue("@DisplayName", contact.DisplayName ?? (object)DBNull.Value);
                // Any value other than false stores 1. The contacts built by this class all set
                // IsDeleted to false, so 0 is written.
                insertCmd.Parameters.AddWithValue("@IsDeleted", contact.IsDeleted != false ? 1 : 0);
                // The "O" format stores round-trip ISO 8601 text, and a missing DeletedAt becomes
                // SQL NULL.
                insertCmd.Parameters.AddWithValue("@DeletedAt", contact.DeletedAt?.ToString("O") ?? (object)DBNull.Value);
                insertCmd.Parameters.AddWithValue("@CreatedAt", contact.CreatedAt.ToString("O"));
                insertCmd.Parameters.AddWithValue("@UpdatedAt", contact.UpdatedAt.ToString("O"));

                // INSERT OR IGNORE reports 0 affected rows when the ContactId already exists, so
                // this counts only rows actually added.
                inserted += await insertCmd.ExecuteNonQueryAsync();

                // Insert ContactIdentifier if the identifier was a valid handle (like a phone number)
                if (!string.IsNullOrWhiteSpace(contact.Identifier) && 
                    !contact.Identifier.StartsWith("Unknown"))
                {
                    // Only handle-derived contacts reach here, because sentinel names start with
                    // "Unknown". The raw identifier is stored as primary for this device, and an
                    // existing row is ignored.
                    await using var identifierCmd = new SqliteCommand(
                        @"
                INSERT OR IGNORE INTO ContactIdentifiers (Identifier, ContactId, IdentifierType, IsPrimary, DeviceUdid, CreatedAt)
                VALUES (@Identifier, @ContactId, @IdentifierType, @IsPrimary, @DeviceUdid, CURRENT_TIMESTAMP)", connection);

                    identifierCmd.Transaction = transaction;
                    identifierCmd.Parameters.AddWithValue("@Identifier", contact.Identifier);
                    identifierCmd.Parameters.AddWithValue("@ContactId", contact.ContactId);
                    identifierCmd.Parameters.AddWithValue("@IdentifierType", contact.Identifier.Contains('@') ? "email" : "phone");
                    identifierCmd.Parameters.AddWithValue("@IsPrimary", 1);
                    identifierCmd.Parameters.AddWithValue("@DeviceUdid", udid);

                    await identifierCmd.ExecuteNonQueryAsync();
                }
            }

            // Committing only after every insert succeeds makes the whole batch all-or-nothing.
            await transaction.CommitAsync();
            // The logged count covers Contacts rows only, not ContactIdentifiers rows.
            LogInfo("Inserted {Count} new handle-based contacts for device {Udid}", inserted, udid);
        }
        catch
        {
            // Rolling back discards every insert from this call, and the bare throw passes the
            // original exception to the caller.
            await transaction.RollbackAsync();
            throw;
        }
    }

    #endregion
}
