/*
 * Keeps a SQLite Contacts table in step with incoming contact data, and records which contact each
 * message handle belongs to and which row stands for the device owner. Every public operation
 * first runs a one-time setup that creates or merges the fixed-id "Me" contact, then works on the
 * connection supplied by the base Repository. Bulk upserts run inside one transaction and match
 * each incoming contact first by identifier and then by ContactId before choosing insert or
 * update. Identifier rows are written through ContactIdentifierManager. Handle-to-contact mappings
 * come from HandleContactResolver and are cached as plain ContactIds for later lookups by handle
 * id.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Attributes;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Extraction;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;
using WeltaVio.Service.Repositories.Mappers;

namespace WeltaVio.Service.Repositories;

/// <summary>
///   Repository class for managing contact-related operations.
/// </summary>
public class ContactRepository : Repository, IContactRepository
{
    // The authoritative UUID that references the "owner of the device"
    // This is always consistent regardless of backup UDID, device name, or configuration
    // Used for the "Me" contact which represents the device owner
    public string MeContactId { get; private set; } = "11111111-1111-1111-1111-111111111111";

    /// <summary>
    /// Both helpers are built in the constructor from the injected logger factory and live as long
    /// as this repository. Each call into them passes the connection and the device Udid, and
    /// writes that must be grouped also pass the caller's transaction.
    /// </summary>
    private readonly HandleContactResolver _handleResolver;
    private readonly ContactIdentifierManager _identifierManager;

    /// <summary>
    /// Number of contacts per chunk in both bulk inserts. All chunks share one transaction, and
    /// each contact is still written by its own statements, so this size only groups the work and
    /// its log lines. For example, 2500 contacts run as chunks of 1000, 1000 and 500.
    /// </summary>
    private const int MaxBatchSize = 1000;

    /// <summary>
    /// Maps a handle id to a ContactId and stays null until ResolveContactIdAsync first needs it.
    /// Once assigned, nothing in this class clears or rebuilds it, so later calls reuse the first
    /// mapping.
    /// </summary>
    private Dictionary<long, string>? _handleContactIdCache;
    /// <summary>
    /// Set only after EnsureMeContactExistsAsync finishes without throwing, so a setup that fails
    /// is tried again by the next public call.
    /// </summary>
    private bool _meContactInitialized;

    public ContactRepository(
        IDeviceContextAccessor contextAccessor,
        IScopedConnectionFactory connectionFactory,
        ILogger<ContactRepository> logger,
        ILoggerFactory loggerFactory)
        : base(contextAccessor, connectionFactory, logger, "ContactRepository")
    {
        // Checked first because both helper loggers are created from it; the base constructor
        // receives the other dependencies.
        ArgumentNullException.ThrowIfNull(loggerFactory);
        var handleLogger = loggerFactory.CreateLogger<HandleContactResolver>();
        var managerLogger = loggerFactory.CreateLogger<ContactIdentifierManager>();
        _handleResolver = new HandleContactResolver(handleLogger);
        _identifierManager = new ContactIdentifierManager(managerLogger);
    }

    /// <summary>
    /// Entry guard called at the start of each public method, so the "Me" contact exists before
    /// contacts, identifiers or handles are read or written. After the first success it returns
    /// immediately.
    /// </summary>
    private async Task EnsureRepositoryInitializedAsync()
    {
        if (_meContactInitialized)
            return;

        await EnsureMeContactExistsAsync();
        _meContactInitialized = true;
    }

    #region CRUD Operations

    /// <summary>
    /// Upserts contacts in one transaction and returns how many were written, counting updates as
    /// well as inserts. A contact whose statements throw is logged and skipped inside
    /// InsertBatchAsync, which lowers the count without undoing the others. An error that escapes,
    /// such as a failing commit, rolls back every chunk and is logged again by the outer catch
    /// before being rethrown.
    /// </summary>
    [LogException]
    // ReSharper disable once UnusedMember.Global
    public async Task<int> BulkInsertAsync(IEnumerable<Contact> contacts)
    {
        ArgumentNullException.ThrowIfNull(contacts);

        // Materialized once so the input is enumerated a single time, both for the count and for
        // chunking. An empty list returns 0 before setup runs or the database is touched.
        var contactList = contacts.ToList();
        if (contactList.Count == 0)
        {
            LogDebug(Device, "No contacts to insert");
            return 0;
        }

        try
        {
            await EnsureRepositoryInitializedAsync();
            var connection = await GetConnectionAsync();
            LogInfo(Device, "Starting bulk insert of {Count} contacts", contactList.Count);

            var totalInserted = 0;

            // Use transaction for all contact inserts
            await using var transaction = connection.BeginTransaction();
            try
            {
                // Process in batches
                foreach (var batch in contactList.Chunk(MaxBatchSize))
                {
                    // Adds only the contacts that finished without throwing. For example, a chunk
                    // of 1000 in which three contacts fail adds 997.
                    var insertedInBatch = await InsertBatchAsync(connection, batch, transaction);
                    totalInserted += insertedInBatch;

                    LogDebug(Device, "Inserted batch of {Count} contacts", insertedInBatch);
                }

                // Commit all changes
                await transaction.CommitAsync();

                LogInfo(Device, "Bulk insert completed. Inserted {Count} contacts", totalInserted);
                return totalInserted;
            }
            catch (Exception)
            {
                // Reached only by errors outside InsertBatchAsync's per-contact catch. The
                // rollback undoes every chunk written so far, including chunks already logged as
                // inserted, and the exception then goes on to the outer catch.
                await transaction.RollbackAsync();
                throw;
            }
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Unexpected error during bulk contact insert");
            throw;
        }
    }

    /// <summary>
    ///   Bulk insert contacts for phone numbers that couldn't be resolved.
    ///   Uses INSERT OR IGNORE to skip any that might already exist.
    ///   We don't want to outright replace existing contacts
    /// </summary>
    [LogException]
    public async Task<int> BulkInsertPlaceholdersAsync(IEnumerable<Contact> contacts)
    {
        // Materialized once; an empty list returns 0 without running setup. Placeholder rows
        // receive only ContactId, name, deletion state and timestamps, so IsAddressBook and
        // PhotoData are left to the table's defaults.
        var contactList = contacts.ToList();
        if (contactList.Count == 0)
            return 0;

        try
        {
            await EnsureRepositoryInitializedAsync();
            var connection = await GetConnectionAsync();
            LogInfo(Device, "Inserting {Count} placeholder contacts using INSERT OR IGNORE", contactList.Count);

            var totalInserted = 0;

            await using var transaction = connection.BeginTransaction();
            try
            {
                foreach (var batch in contactList.Chunk(MaxBatchSize))
                {
                    foreach (var contact in batch)
                        try
                        {
                            // INSERT OR IGNORE skips a row that would break a constraint, such as
                            // a ContactId that is already stored, and reports 0 rows affected for
                            // it. Only genuinely new rows are counted: 10 placeholders of which 4
                            // already exist return 6.
                            const string sql = """

                                                                    INSERT OR IGNORE INTO Contacts (ContactId, DisplayName, IsDeleted, DeletedAt, CreatedAt, UpdatedAt)
                                                                    VALUES (@ContactId, @DisplayName, @IsDeleted, @DeletedAt, @CreatedAt, @UpdatedAt)
                                               """;

                            await using var command = new SqliteCommand(sql, connection);
                            // Microsoft.Data.Sqlite requires a command on a connection with a
                            // pending transaction to carry that transaction; without this
                            // assignment, execution would throw.
                            command.Transaction = transaction;

                            command.Parameters.AddWithValue("@ContactId", contact.ContactId);
                            command.Parameters.AddWithValue("@DisplayName", contact.DisplayName ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@IsDeleted", contact.IsDeleted ? 1 : 0);
                            // Dates are stored as round-trip "O" strings, which keep full
                            // precision and kind. A null DeletedAt becomes SQL NULL.
                            command.Parameters.AddWithValue("@DeletedAt",
                                contact.DeletedAt?.ToString("O") ?? (object)DBNull.Value);
                            command.Parameters.AddWithValue("@CreatedAt", contact.CreatedAt.ToString("O"));
                            command.Parameters.AddWithValue("@UpdatedAt", contact.UpdatedAt.ToString("O"));

                            var rowsAffected = await command.ExecuteNonQueryAsync();
                            // rowsAffected is 1 for an inserted row and 0 for an ignored one, so
                            // the total counts new rows only.
                            totalInserted += rowsAffected;
                        }
                        catch (SqliteException ex)
                        {
                            // Log but continue - placeholder insert failures shouldn't abort entire operation
                            LogException(ex, Device,
                                "Failed to insert placeholder contact {ContactId}, skipping", contact.ContactId);
                        }

                    // The per-contact catch handles only SqliteException. Any other exception
                    // leaves both loops and rolls back the whole transaction below.
                    LogDebug(Device, "Inserted batch of placeholder contacts");
                }

                await transaction.CommitAsync();

                LogInfo(Device, "Placeholder insert completed. Inserted {Count} new contacts for",
                    totalInserted);
                return totalInserted;
            }
            catch (Exception)
            {
                await transaction.RollbackAsync();
                throw;
            }
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Unexpected error during placeholder contact insert");
            throw;
        }
    }

    // Populates the handle-to-contact cache
    private async Task EnsureHandleContactCacheAsync()
    {
        // THE GOOD PATH: Ensure all handles have contacts and get the mapping
        var handleToContact = await EnsureHandleContactsExistAsync();

        // Convert Dictionary<long, Contact> to Dictionary<long, string>
        _handleContactIdCache = handleToContact.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.ContactId
        );

        // The cache keeps only each contact's ContactId, keyed by handle id. The full Contact
        // objects returned by EnsureHandleContactsExistAsync, which also makes sure every handle
        // has a contact, are dropped after this conversion.
        LogInfo(Device, "Handle contact cache initialized with {Count} mappings",
            _handleContactIdCache.Count);
    }

    /// <summary>
    ///   Insert or update a batch of contacts and their identifiers within a single transaction.
    /// </summary>
    private async Task<int> InsertBatchAsync(
        SqliteConnection connection,
        IEnumerable<Contact> batch,
        SqliteTransaction transaction)
    {
        // Counts contacts whose lookup and write both completed, whether inserted or updated; the
        // caller adds this to its running total.
        var insertedCount = 0;

        // Every exception for one contact is caught and logged below, so a bad contact does not
        // stop the rest of the chunk. Any statements that contact already completed stay in the
        // shared transaction.
        foreach (var contact in batch)
            try
            {
                // STEP 1: Check if contact exists BY IDENTIFIER (phone/email)
                // We match on identifier to handle cloned devices that have different ContactIds
                // but the same underlying contact data (phone number)
                Contact? existingContact = null;

                // Matching by identifier first lets a contact that arrives under a different
                // ContactId, but with a phone or email already stored, find that existing row.
                // Only non-deleted contacts are considered, and LIMIT 1 takes a single row when
                // several share the identifier. A blank identifier goes straight to the ContactId
                // lookup.
                if (!string.IsNullOrWhiteSpace(contact.Identifier))
                {
                    // First try to find by identifier (phone number)
                    const string selectByIdentifierSql = """

                                                                     SELECT c.ContactId, ci.Identifier, c.DisplayName, c.IsDeleted, c.DeletedAt, c.CreatedAt, c.UpdatedAt, c.IsAddressBook, c.PhotoData
                                                                     FROM Contacts c
                                                                     INNER JOIN ContactIdentifiers ci ON c.ContactId = ci.ContactId
                                                                     WHERE ci.Identifier = @Identifier AND c.IsDeleted = 0
                                                                     LIMIT 1;

                                                         """;

                    await using var selectByIdentifierCommand = new SqliteCommand(selectByIdentifierSql, connection);
                    selectByIdentifierCommand.Transaction = transaction;
                    selectByIdentifierCommand.Parameters.AddWithValue("@Identifier", contact.Identifier);

                    // The reader is declared inside this block, so it is disposed when the block
                    // ends, before the next command runs on the same connection.
                    await using var reader = await selectByIdentifierCommand.ExecuteReaderAsync();
                    if (await reader.ReadAsync())
                        existingContact = ContactMapper.MapContact(reader);
                }

                // If not found by identifier, try by ContactId (for backwards compatibility)
                if (existingContact == null)
                {
                    // Selecting NULL AS Identifier gives the same column layout as the identifier
                    // query, so ContactMapper.MapContact reads both. This query does not filter on
                    // IsDeleted, so a soft-deleted row with the same id is found and updated. The
                    // incoming contact's IsDeleted then replaces the stored flag, and a deleted
                    // row receiving a live contact becomes IsDeleted 0.
                    const string selectByIdSql = """

                                                                     SELECT c.ContactId, NULL AS Identifier, c.DisplayName, c.IsDeleted, c.DeletedAt, c.CreatedAt, c.UpdatedAt, c.IsAddressBook, c.PhotoData
                                                                     FROM Contacts c
                                                                     WHERE c.ContactId = @ContactId
                                                                     LIMIT 1;

                                                         """;

                    await using var selectByIdCommand = new SqliteCommand(selectByIdSql, connection);
                    selectByIdCommand.Transaction = transaction;
                    selectByIdCommand.Parameters.AddWithValue("@ContactId", contact.ContactId);

                    await using var reader = await selectByIdCommand.ExecuteReaderAsync();
                    if (await reader.ReadAsync())
                        existingContact = ContactMapper.MapContact(reader);
                }

                // STEP 2: Upsert contact row
                if (existingContact == null)
                {
                    // NEW contact - insert it
                    await InsertNewContactAsync(connection, contact, transaction);
                }
                else
                {
                    // EXISTING contact - update it
                    await UpdateExistingContactAsync(connection, contact, existingContact, transaction);
                }

                // Reached only when both lookups and the insert or update completed without
                // throwing.
                insertedCount++;
            }
            catch (Exception ex)
            {
                // Log but continue - individual contact failures shouldn't abort entire batch
                LogException(ex, Device, "Failed to insert/update contact {ContactId}, skipping", contact.ContactId);
            }

        return insertedCount;
    }

    /// <summary>
    ///   Inserts a new contact row and creates its identifier.
    /// </summary>
    private async Task InsertNewContactAsync(
        SqliteConnection connection,
        Contact contact,
        SqliteTransaction transaction)
    {
        // A plain INSERT rather than INSERT OR IGNORE, so a clash with an existing row throws.
        // InsertBatchAsync catches that, logs it and skips the contact.
        const string insertContactSql = """

                                                INSERT INTO Contacts
                                                    (ContactId, DisplayName, IsDeleted, DeletedAt, CreatedAt, UpdatedAt, IsAddressBook, PhotoData)
                                                VALUES
                                                    (@ContactId, @DisplayName, @IsDeleted, @DeletedAt, @CreatedAt, @UpdatedAt, @IsAddressBook, @PhotoData);

                                        """;

        await using var insertCommand = new SqliteCommand(insertContactSql, connection);
        insertCommand.Transaction = transaction;
        insertCommand.Parameters.AddWithValue("@ContactId", contact.ContactId);
        insertCommand.Parameters.AddWithValue("@Identifier", contact.Identifier ?? (object)DBNull.Value);
        insertCommand.Parameters.AddWithValue("@DisplayName", contact.DisplayName ?? (object)DBNull.Value);
        insertCommand.Parameters.AddWithValue("@IsDeleted", contact.IsDeleted ? 1 : 0);
        insertCommand.Parameters.AddWithValue("@DeletedAt", contact.DeletedAt?.ToString("O") ?? (object)DBNull.Value);
        insertCommand.Parameters.AddWithValue("@CreatedAt", contact.CreatedAt.ToString("O"));
        insertCommand.Parameters.AddWithValue("@UpdatedAt", contact.UpdatedAt.ToString("O"));
        insertCommand.Parameters.AddWithValue("@IsAddressBook", contact.IsAddressBook ? 1 : 0);
        // A null photo is stored as SQL NULL. UpdateContactDataAsync's COALESCE later treats that
        // NULL as "keep what is stored".
        insertCommand.Parameters.AddWithValue("@PhotoData", contact.PhotoData ?? (object)DBNull.Value);

        // The identifier row is written for this ContactId and the device Udid only when the
        // identifier is not blank, so a contact can exist with no identifier row at all.
        await insertCommand.ExecuteNonQueryAsync();

        // Insert contact identifier if available
        if (!string.IsNullOrWhiteSpace(contact.Identifier))
            await _identifierManager.UpsertContactIdentifiersAsync(connection, Udid, contact.ContactId,
                contact.Identifier, transaction);
    }

    /// <summary>
    ///   Updates an existing contact row.
    /// </summary>
    private async Task UpdateExistingContactAsync(
        SqliteConnection connection,
        Contact contact,
        Contact existingContact,
        SqliteTransaction transaction)
    {
        // ContactIds are immutable, so a contact matched by its identifier under another ContactId
        // (e.g. from a cloned device) is stored as its own row and the identifier moves to it; the
        // row it was found under keeps its id, which chats and messages still reference.
        if (contact.ContactId != existingContact.ContactId)
        {
            // For example, incoming ContactId B whose identifier matched stored row A gets its own
            // inserted row B with its identifier, while row A keeps its data.
            await InsertNewContactAsync(connection, contact, transaction);
            return;
        }

        // Both ids are equal here, so the stored row is updated in place.
        await UpdateContactDataAsync(connection, contact, existingContact, transaction);
    }

    /// <summary>
    ///   Updates the contact's data fields (display name, deleted status, timestamp, addressbook flag, photo).
    /// </summary>
    private async Task UpdateContactDataAsync(
        SqliteConnection connection,
        Contact contact,
        Contact existingContact,
        SqliteTransaction transaction)
    {
        // The ContactId assignment writes back the same value, because this runs only when the ids
        // match. MAX lets IsAddressBook be raised but never cleared: stored 1 and incoming 0 keeps
        // 1. COALESCE keeps the stored photo when the incoming one is null, while DisplayName,
        // IsDeleted and DeletedAt are replaced outright, nulls included. CreatedAt is never
        // changed by this update.
        const string updateContactSql = """

                                                UPDATE Contacts
                                                SET
                                                    ContactId = @ContactId,
                                                    DisplayName = @DisplayName,
                                                    IsDeleted = @IsDeleted,
                                                    DeletedAt = @DeletedAt,
                                                    UpdatedAt = @UpdatedAt,
                                                    IsAddressBook = MAX(IsAddressBook, @IsAddressBook),
                                                    PhotoData = COALESCE(@PhotoData, PhotoData)
                                                WHERE ContactId = @ExistingContactId;

                                        """;

        await using var updateCommand = new SqliteCommand(updateContactSql, connection);
        updateCommand.Transaction = transaction;
        updateCommand.Parameters.AddWithValue("@ContactId", contact.ContactId);
        updateCommand.Parameters.AddWithValue("@Identifier", contact.Identifier ?? (object)DBNull.Value);
        updateCommand.Parameters.AddWithValue("@DisplayName", contact.DisplayName ?? (object)DBNull.Value);
        updateCommand.Parameters.AddWithValue("@IsDeleted", contact.IsDeleted ? 1 : 0);
        updateCommand.Parameters.AddWithValue("@DeletedAt", contact.DeletedAt?.ToString("O") ?? (object)DBNull.Value);
        updateCommand.Parameters.AddWithValue("@UpdatedAt", contact.UpdatedAt.ToString("O"));
        updateCommand.Parameters.AddWithValue("@IsAddressBook", contact.IsAddressBook ? 1 : 0);
        updateCommand.Parameters.AddWithValue("@PhotoData", contact.PhotoData ?? (object)DBNull.Value);
        // The WHERE clause uses the matched row's id, which equals contact.ContactId on this path.
        updateCommand.Parameters.AddWithValue("@ExistingContactId", existingContact.ContactId);

        // Identifier rows are refreshed only for a non-blank identifier: the delete call runs
        // first and the upsert second, both for the same ContactId and identifier, so the upsert
        // writes after the delete has finished. A blank identifier leaves identifier rows
        // untouched.
        await updateCommand.ExecuteNonQueryAsync();

        // Update contact identifier if it changed
        // With device cloning, the same phone number can have different ContactIds and UDIDs
        // We need to update the identifier record to reflect the correct ContactId/UDID
        if (!string.IsNullOrWhiteSpace(contact.Identifier))
        {
            // First, delete any old identifiers for this identifier
            await _identifierManager.DeleteOldIdentifiersAsync(connection, contact.ContactId, contact.Identifier,
                transaction);

            // Then upsert the correct identifier
            await _identifierManager.UpsertContactIdentifiersAsync(connection, Udid, contact.ContactId,
                contact.Identifier, transaction);
        }
    }

    /// <summary>
    /// Makes sure the device owner is stored under MeContactId with the best available name. The
    /// name comes from the backup's AddressBook "Me" card, then from the Apple Account name under
    /// the backup path, and otherwise stays "Me". If the card's row id already names a stored
    /// contact, that row and every reference to it are moved onto MeContactId. Otherwise the
    /// fixed-id row is inserted or renamed.
    /// </summary>
    private async Task EnsureMeContactExistsAsync()
    {
        var connection = await GetConnectionAsync();

        // THE FIRST GOOD PATH: Try to get actual device owner card name from backup's AddressBook
        // This is the preferred source
        var displayName = "Me";
        string? authoritativeContactId = null;

        try
        {
            // The owner card's row id becomes the ContactId as text, so ROWID 42 gives "42". First
            // and Last are joined with a space. A NULL Last leaves First alone, because ' ' ||
            // NULL is NULL and COALESCE turns it into ''. A NULL First makes the whole name NULL.
            const string meCardSql = """

                                                     SELECT
                                                         CAST(p.ROWID AS TEXT) as ContactId,
                                                         p.First || COALESCE(' ' || p.Last, '') as DisplayName
                                                     FROM ios_ABStore s
                                                     JOIN ios_ABPerson p ON s.Me = p.ROWID
                                                     WHERE s.Me IS NOT NULL
                                                     LIMIT 1
                                     """;
            await using var meCardCommand = new SqliteCommand(meCardSql, connection);
            var meCard = await ExecuteSingleAsync(meCardCommand, "EnsureMeContactExistsAsync", r =>
            (
                ContactId: r.GetRequired<string>("ContactId"),
                DisplayName: r.Get<string>("DisplayName")?.Trim()
            ));

            if (meCard.ContactId is not null)
            {
                authoritativeContactId = meCard.ContactId;
                // A card found with a blank name still sets authoritativeContactId, which skips
                // the Apple Account fallback below, so the name stays "Me".
                if (!string.IsNullOrWhiteSpace(meCard.DisplayName))
                {
                    displayName = meCard.DisplayName;
                    LogInfo(Device, "Found AddressBook \'Me\' card (ContactId={ContactId}) with a name",
                        authoritativeContactId);
                }
            }
        }
        catch (SqliteException ex)
        {
            // Any SqliteException from the card query is logged at debug level and treated the
            // same as finding no card.
            LogDebug(Device, "Could not query iOS AddressBook 'Me' card: {Error}. Will try Info.plist fallback.",
                ex.Message);
        }

        // THE SECOND GOOD PATH: Try to get it from the Info.plist before giving up
        if (authoritativeContactId == null && displayName == "Me" && !string.IsNullOrWhiteSpace(Device.BackupPath))
        {
            // Tried only when no card was found and a backup path is known; a blank result keeps
            // "Me".
            var fullName = BinaryPlistHelper.ParseAppleAccountFullName(Device.BackupPath, Logger);
            if (!string.IsNullOrWhiteSpace(fullName))
            {
                displayName = fullName;
                LogInfo(Device, "Retrieved device owner name from Apple Account");
            }
            else
                LogInfo(Device,
                    "Could not retrieve device owner name from Apple Account. Using \'Me\' as fallback.");
        }

        // STEP 2: Check if canonical "Me" contact already exists
        // If we found a different ContactId having the "Me" contact, we should just merge into it
        if (authoritativeContactId != null && authoritativeContactId != MeContactId)
        {
            // `Me` contact was found with a different ContactId. We need to merge the two ContactIds
            // Check if a contact already exists with this authoritative ContactId
            var checkSql = "SELECT 1 FROM Contacts WHERE ContactId = @contactId";
            // Merging happens only when the card's id differs from MeContactId and a Contacts row
            // with that id exists. A card id with no row falls through to step 3, which stores the
            // card's name under MeContactId.
            bool authoritativeContactExists;
            await using (var checkCommand = new SqliteCommand(checkSql, connection))
            {
                checkCommand.Parameters.AddWithValue("@contactId", authoritativeContactId);
                var result = await ExecuteScalarAsync(checkCommand, "EnsureMeContactExistsAsync");
                authoritativeContactExists = result != null;
            }

            // References in Messages, Chat_Contact and ContactIdentifiers are moved first. Then
            // any row already holding MeContactId is deleted, and finally the card's row is
            // renamed, so exactly one row carries MeContactId afterwards. For example, card row
            // "42" becomes MeContactId together with all its messages, chats and identifiers.
            if (authoritativeContactExists)
            {
                // The contact exists with the discovered ContactId.
                // Merge it into the canonical one.
                LogInfo(Device,
                    "Merging existing contact {SourceId} into canonical Me contact {TargetId}",
                    authoritativeContactId, MeContactId);

                // Update all Messages to reference canonical Me contact
                const string updateMessageSql =
                    "UPDATE Messages SET SenderContactId = @newId WHERE SenderContactId = @oldId";
                await using (var updateCommand = new SqliteCommand(updateMessageSql, connection))
                {
                    updateCommand.Parameters.AddWithValue("@newId", MeContactId);
                    updateCommand.Parameters.AddWithValue("@oldId", authoritativeContactId);
                    var updated = await ExecuteNonQueryAsync(updateCommand, "EnsureMeContactExistsAsync");
                    LogDebug(Device, "Updated {Count} Messages to reference Me contact", updated);
                }

                // Update all Chat_Contact entries to reference canonical Me contact
                const string updateChatContactSql =
                    "UPDATE Chat_Contact SET ContactId = @newId WHERE ContactId = @oldId";
                await using (var updateCommand = new SqliteCommand(updateChatContactSql, connection))
                {
                    updateCommand.Parameters.AddWithValue("@newId", MeContactId);
                    updateCommand.Parameters.AddWithValue("@oldId", authoritativeContactId);
                    var updated = await ExecuteNonQueryAsync(updateCommand, "EnsureMeContactExistsAsync");
                    LogDebug(Device, "Updated {Count} Chat_Contact entries to reference Me contact", updated);
                }

                // Update all ContactIdentifiers to reference canonical Me contact
                const string updateIdentifiersSql =
                    "UPDATE ContactIdentifiers SET ContactId = @newId WHERE ContactId = @oldId";
                await using (var updateCommand = new SqliteCommand(updateIdentifiersSql, connection))
                {
                    updateCommand.Parameters.AddWithValue("@newId", MeContactId);
                    updateCommand.Parameters.AddWithValue("@oldId", authoritativeContactId);
                    var updated = await ExecuteNonQueryAsync(updateCommand, "EnsureMeContactExistsAsync");
                    LogDebug(Device, "Updated {Count} ContactIdentifiers to reference Me contact", updated);
                }

                // Delete any existing row with the canonical ContactId so the merged contact can take it over
                const string deleteContactSql = "DELETE FROM Contacts WHERE ContactId = @contactId";
                await using (var deleteCommand = new SqliteCommand(deleteContactSql, connection))
                {
                    deleteCommand.Parameters.AddWithValue("@contactId", MeContactId);
                    await ExecuteNonQueryAsync(deleteCommand, "EnsureMeContactExistsAsync");
                }

                // Now insert/update the contact with the canonical ContactId and name from AddressBook
                const string upsertSql = """

                                                             UPDATE Contacts
                                                             SET ContactId = @newId,
                                                                 DisplayName = @displayName,
                                                                 UpdatedAt = @updatedAt
                                                             WHERE ContactId = @oldId
                                         """;
                await using (var upsertCommand = new SqliteCommand(upsertSql, connection))
                {
                    // THE FIRST GOOD PATH: ContactId=11111111-1111-1111-1111-111111111111
                    upsertCommand.Parameters.AddWithValue("@newId", MeContactId);
                    upsertCommand.Parameters.AddWithValue("@displayName", displayName);
                    upsertCommand.Parameters.AddWithValue("@updatedAt", DateTime.UtcNow);
                    upsertCommand.Parameters.AddWithValue("@oldId", authoritativeContactId);
                    await ExecuteNonQueryAsync(upsertCommand, "EnsureMeContactExistsAsync");
                }

                LogInfo(Device,
                    "Successfully merged contact into canonical Me contact");
                // Returning skips step 3, because the renamed row already holds MeContactId and
                // the chosen name.
                return;
            }
        }

        // STEP 3: No need to merge, update or insert "Me" contact if top path worked
        // Normal path: Just ensure the canonical "Me" contact exists or update its name
        const string checkMeSql = "SELECT DisplayName FROM Contacts WHERE ContactId = @contactId";
        // Stays null when no row has MeContactId, which selects the insert branch below.
        string? existingDisplayName = null;
        await using (var checkCommand = new SqliteCommand(checkMeSql, connection))
        {
            checkCommand.Parameters.AddWithValue("@contactId", MeContactId);
            var result = await ExecuteScalarAsync(checkCommand, "EnsureMeContactExistsAsync");
            if (result != null && result != DBNull.Value)
                existingDisplayName = result.ToString();
        }

        if (existingDisplayName != null)
        {
            // The write happens only when the name differs, so repeated setups with the same name
            // leave UpdatedAt unchanged.
            if (existingDisplayName != displayName)
            {
                // Contact exists. Update it with DisplayName
                const string updateSql =
                    "UPDATE Contacts SET DisplayName = @displayName, UpdatedAt = @updatedAt WHERE ContactId = @contactId";
                await using var updateCommand = new SqliteCommand(updateSql, connection);
                updateCommand.Parameters.AddWithValue("@displayName", displayName);
                updateCommand.Parameters.AddWithValue("@updatedAt", DateTime.UtcNow);
                updateCommand.Parameters.AddWithValue("@contactId", MeContactId);
                await ExecuteNonQueryAsync(updateCommand, "EnsureMeContactExistsAsync");
                LogInfo(Device, "Updated 'Me' contact DisplayName");
            }
        }
        else
        {
            // Insert canonical "Me" contact
            const string upsertSql = """

                                                 INSERT INTO Contacts (ContactId, DisplayName, Identifier, IsDeleted, DeletedAt, CreatedAt, UpdatedAt)
                                                             VALUES (@contactId, @displayName, @identifier, @isDeleted, @deletedAt, @createdAt, @updatedAt)
                                     """;

            // The new row is live, has no deletion time, and gets creation and update times set to
            // the current UTC time.
            await using var upsertCommand = new SqliteCommand(upsertSql, connection);
            upsertCommand.Parameters.AddWithValue("@contactId", MeContactId);
            upsertCommand.Parameters.AddWithValue("@displayName", displayName);
            upsertCommand.Parameters.AddWithValue("@identifier", DBNull.Value); // CRITICAL: NULL identifier
            upsertCommand.Parameters.AddWithValue("@isDeleted", false);
            upsertCommand.Parameters.AddWithValue("@deletedAt", DBNull.Value);
            upsertCommand.Parameters.AddWithValue("@createdAt", DateTime.UtcNow);
            upsertCommand.Parameters.AddWithValue("@updatedAt", DateTime.UtcNow);

            await ExecuteNonQueryAsync(upsertCommand, "EnsureMeContactExistsAsync");
            LogInfo(Device, "Created \'Me\' contact with ContactId {ContactId}", MeContactId);
        }
    }

    #endregion

    #region Lookup Methods

    /// <summary>
    /// Finds a non-deleted contact through any identifier row equal to the given string; blank
    /// input throws ArgumentException before any database work. The returned Identifier is the one
    /// that matched, not necessarily the primary one. A contact with no identifier rows cannot be
    /// found this way.
    /// </summary>
    [LogException]
    public async Task<Contact?> GetByIdentifierAsync(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
            throw new ArgumentException("Identifier cannot be null or whitespace", nameof(identifier));

        try
        {
            await EnsureRepositoryInitializedAsync();
            var connection = await GetConnectionAsync();

            // NOTE: Contact now has a many-to-one relationship with ContactIdentifiers.
            // We look up by Identifier (the actual phone/email) rather than ContactId.
            const string sql = """

                                               SELECT c.ContactId, ci.Identifier, c.DisplayName, c.IsDeleted, c.DeletedAt, c.CreatedAt, c.UpdatedAt, c.IsAddressBook, c.PhotoData
                                               FROM Contacts c
                                               INNER JOIN ContactIdentifiers ci ON c.ContactId = ci.ContactId
                                               WHERE ci.Identifier = @Identifier AND c.IsDeleted = 0
                                               LIMIT 1;

                               """;

            await using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@Identifier", identifier);

            var contact =
                await ExecuteSingleAsync(command, "GetByIdentifierAsync", ContactMapper.MapContact);

            return contact;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Unexpected error while retrieving contact by identifier");
            throw;
        }
    }

    /// <summary>
    /// Looks up a contact by ContactId and attaches its identifier marked IsPrimary = 1. The LEFT
    /// JOIN keeps a contact with no primary identifier and returns its Identifier as null. A
    /// deleted contact matches no row, and blank input throws before any database work.
    /// </summary>
    [LogException]
    public async Task<Contact?> GetByIdAsync(string contactId)
    {
        if (string.IsNullOrWhiteSpace(contactId))
            throw new ArgumentException("Contact ID cannot be null or whitespace", nameof(contactId));

        try
        {
            await EnsureRepositoryInitializedAsync();
            var connection = await GetConnectionAsync();

            const string sql = """

                                                   SELECT
                                                        c.ContactId,
                                                        ci.Identifier,
                                                        c.DisplayName,
                                                        c.IsDeleted,
                                                        c.DeletedAt,
                                                        c.CreatedAt,
                                                        c.UpdatedAt,
                                                        c.IsAddressBook,
                                                        c.PhotoData
                                               FROM Contacts c
                                               LEFT JOIN ContactIdentifiers ci ON c.ContactId = ci.ContactId AND ci.IsPrimary = 1
                                               WHERE c.ContactId = @ContactId AND c.IsDeleted = 0;

                               """;

            await using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@ContactId", contactId);

            var contact =
                await ExecuteSingleAsync(command, "GetByIdAsync", ContactMapper.MapContact);

            return contact;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Unexpected error while retrieving contact by ID: {ContactId}",
                contactId);
            throw;
        }
    }

    #endregion

    #region ContactIdentifier Operations

    /// <summary>
    ///   Inserts contact identifiers for contacts that already exist in the database.
    /// </summary>
    [LogException]
    public async Task<int> BulkInsertContactIdentifiersAsync(IEnumerable<ContactIdentifier> contactIdentifiers)
    {
        // Runs setup, then passes the identifiers and the device Udid to the manager and returns
        // its count unchanged.
        await EnsureRepositoryInitializedAsync();
        var connection = await GetConnectionAsync();
        var inserted = await _identifierManager.BulkInsertAsync(connection, Udid, contactIdentifiers);
        return inserted;
    }

    /// <summary>
    /// Checks which contact IDs already exist in the database.
    /// </summary>
    [LogException]
    public async Task<HashSet<string>> GetExistingContactIdsAsync(List<string> contactIds)
    {
        // Null or empty input returns an empty set without running setup or touching the database.
        if (contactIds == null || contactIds.Count == 0)
            return [];

        try
        {
            await EnsureRepositoryInitializedAsync();
            var connection = await GetConnectionAsync();
            var existingIds = new HashSet<string>();

            // Process in batches to avoid SQL parameter limits
            foreach (var batch in contactIds.Chunk(500))
            {
                // Each chunk gets its own command, so parameter names restart at @id0. For
                // example, 1200 ids run as chunks of 500, 500 and 200, and the first chunk uses
                // @id0 through @id499. Ids that are not stored are simply absent from the result,
                // and duplicate inputs collapse in the HashSet.
                var placeholders = string.Join(",", batch.Select((_, index) => $"@id{index}"));
                var sql = $"SELECT ContactId FROM Contacts WHERE ContactId IN ({placeholders})";

                await using var command = new SqliteCommand(sql, connection);
                for (var i = 0; i < batch.Length; i++)
                    command.Parameters.AddWithValue($"@id{i}", batch[i]);

                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    existingIds.Add(reader.Get<string>("ContactId"));
            }

            return existingIds;
        }
        catch (Exception ex)
        {
            LogException(ex, Device, "Unexpected error while checking existing contact IDs");
            throw;
        }
    }

    /// <summary>
    ///   Ensures all handles in the Handle table have corresponding contacts
    ///   and returns the mapping of handle IDs to contacts.
    /// </summary>
    [LogException]
    public async Task<Dictionary<long, Contact>> EnsureHandleContactsExistAsync()
    {
        // Each call asks the resolver again for the device's full handle mapping. Only
        // ResolveContactIdAsync keeps a cached copy.
        await EnsureRepositoryInitializedAsync();
        var connection = await GetConnectionAsync();
        var handleToContact = await _handleResolver.EnsureHandleContactsExistAsync(connection, Udid, Device);
        return handleToContact;
    }

    /// <summary>
    ///   Resolves a handle ID to a contact ID using simple dictionary lookup.
    ///   The cache is built on first use.
    /// </summary>
    [LogException]
    public async Task<string?> ResolveContactIdAsync(long handleId)
    {
        // Setup runs before the cache check, so the "Me" contact exists before the resolver
        // creates handle contacts on the first call.
        await EnsureRepositoryInitializedAsync();
        if (_handleContactIdCache == null)
            await EnsureHandleContactCacheAsync();

        // The null-forgiving operator holds because EnsureHandleContactCacheAsync assigns the
        // field before returning. An unknown handle id leaves contactId null, which is returned as
        // is.
        _handleContactIdCache!.TryGetValue(handleId, out var contactId);
        return contactId;
    }

    #endregion
}
