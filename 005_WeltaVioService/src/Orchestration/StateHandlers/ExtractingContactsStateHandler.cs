using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Instrumentation;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;
using WeltaVio.Service.Utilities;
using WeltaVio.Services.Database.Extensions;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Orchestration;
using ContactModel = WeltaVio.Service.Models.Contact;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// State handler for contacts extraction operations.
/// Extracts contacts from backup and persists them to the database.
/// </summary>
public sealed class ExtractingContactsStateHandler : StateHandlerBase
{
    /// <summary>
    /// Besides the database call size, this also sets how often cancellation, pause and progress
    /// are checked.
    /// </summary>
    private const int CONTACT_BATCH_SIZE = 500; // Number of contacts to persist per database call

    private const string TimingScope = "Extracting_Contacts";
    /// <summary>
    /// Inserting covers 0 to 70 percent and handle resolution covers 70 to 100.
    /// </summary>
    private static readonly ExtractionSubPhase InsertingSubPhase = new ExtractionSubPhase("Inserting", 0d, 70d);
    private static readonly ExtractionSubPhase ResolvingSubPhase = new ExtractionSubPhase("Resolving handles", 70d, 100d);

    private readonly IContactExtractor _contactExtractor;
    private readonly IContactRepository _contactRepository;
    private readonly IExtractionProgressReporter _progressReporter;


    public ExtractingContactsStateHandler(
        ILogger<ExtractingContactsStateHandler> logger,
        IContactExtractor contactExtractor,
        IContactRepository contactRepository,
        IExtractionProgressReporter progressReporter)
        : base(logger, "Extracting Contacts")
    {
        _contactExtractor = contactExtractor ?? throw new ArgumentNullException(nameof(contactExtractor));
        _contactRepository = contactRepository ?? throw new ArgumentNullException(nameof(contactRepository));
        _progressReporter = progressReporter ?? throw new ArgumentNullException(nameof(progressReporter));
    }

    /// <summary>
    /// Upserts contacts in batches, buffering every contact read, and then sets
    /// PlatformUniqueIdentifier for all of them in one reused command. Any exception other than
    /// cancellation is fatal to this state.
    /// </summary>
    public override async Task HandleAsync(
        DeviceContext context,
        IDeviceStateManager stateManager,
        CancellationToken cancellationToken)
    {
        var device = context.Device;

        await EntryGateAsync(context, stateManager, "Extracting_Contacts", cancellationToken);

        var databasePath = context.DatabasePath;

        if (string.IsNullOrEmpty(databasePath))
        {
            LogError(device, "Database path not found in context");
            context.LastError = "Missing database path";
            await stateManager.FireErrorTriggerAsync(device, "Missing database path", cancellationToken);
            return;
        }

        try
        {
            LogInfo(device, "Starting contacts extraction");
            Timings.Begin(context, TimingScope);

            // Report initial progress
            try
            {
                await _progressReporter.ReportProgressAsync(
                    device,
                    DeviceState.Extracting_Contacts,
                    0L,
                    100L,
                    "Starting contacts inserting",
                    cancellationToken);
            }
            catch (Exception ex)
            {
                LogWarning(device, "Failed to report initial progress: {Error}", ex.Message);
            }

            // Query max attempts from database settings
            int maxRetries;
            try
            {
                // The retry count comes from the MaxAttempts setting and falls back to 3 if it
                // cannot be read, so a settings failure does not stop extraction.
                var dbManager = new WeltaVio.Services.Database.PostgresDatabaseManager(
                    _logger,
                    new WeltaVio.Services.Database.ConnectionResolver());
                maxRetries = await dbManager.GetSettingAsync<int>("MaxAttempts", 3);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load MaxAttempts setting, using default: 3");
                maxRetries = 3;
            }

            var totalExtracted = 0L;
            var batchNumber = 0;
            var extractionStopwatch = System.Diagnostics.Stopwatch.StartNew();
            var hasLoggedFirstRecord = false;

            var contactBuffer = new List<ContactModel>();
            var allContacts = await _contactExtractor.ExtractAllAsync(databasePath, cancellationToken);

            foreach (var batch in Chunk(allContacts, CONTACT_BATCH_SIZE))
            {
                batchNumber++;
                cancellationToken.ThrowIfCancellationRequested();

                if (context.IsPaused)
                {
                    LogInfo(device, "Extraction paused, stopping contact extraction");
                    break;
                }

                try
                {
                    var contactList = batch.ToList();
                    // The buffer gets each batch before its insert, so contacts from failed
                    // batches are still included in the resolution pass.
                    contactBuffer.AddRange(contactList);
                    LogInfo(device, "Processing contact batch {BatchNumber} with {Count} contacts. [INSERT_SUB_PHASE_START]", batchNumber, contactList.Count);

                    var insertStopwatch = System.Diagnostics.Stopwatch.StartNew();

                    // Upsert this batch into the database
                    if (contactList.Count > 0)
                    {
                        Timings.AddRows(context, TimingScope, InsertingSubPhase.Name, contactList.Count, extractionStopwatch);
                        try
                        {
                            var insertedCount = await _contactRepository.InsertContactsAsync(
                                contactList,
                                device,
                                maxRetries,
                                cancellationToken);

                            insertStopwatch.Stop();
                            totalExtracted += contactList.Count;

                            LogInfo(device, "Batch {BatchNum}: InsertContactsAsync completed in {ElapsedMs}ms with {Count} rows inserted/updated",
                                batchNumber, insertStopwatch.ElapsedMilliseconds, insertedCount);

                            // Logs the first record once, only for a batch that was quick; the
                            // slow check below is separate.
                            if (insertStopwatch.ElapsedMilliseconds < 200 && !hasLoggedFirstRecord && contactList.Count > 0)
                            {
                                var firstContact = contactList.FirstOrDefault();
                                LogWarning(device, "Batch {BatchNum}: First successful record fast insert Diagnostic: {ElapsedMs}ms for {Count} records, FirstRecord: {@Record} [INSERT_SUB_PHASE_SLOW]",
                                    batchNumber, insertStopwatch.ElapsedMilliseconds, contactList.Count, firstContact);
                                hasLoggedFirstRecord = true;
                            }
                            if (insertStopwatch.ElapsedMilliseconds > 200)
                            {
                                LogWarning(device, "Batch {BatchNum}: InsertContactsAsync took {ElapsedMs}ms (>200ms threshold) [INSERT_SUB_PHASE_SLOW]",
                                    batchNumber, insertStopwatch.ElapsedMilliseconds);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogError(device, "Failed to persist batch {BatchNumber} to database: {Error}",
                                batchNumber, ex.Message);

                            // Log first few contacts in the failed batch for debugging
                            for (int i = 0; i < Math.Min(3, contactList.Count); i++)
                            {
                                LogError(device, "  Failed contact {Index}: {ContactId} - Identifiers: {IdentifierCount}, First: {First}, Last: {Last}, Org: {Org}",
                                    i,
                                    contactList[i].ContactId,
                                    contactList[i].Identifiers?.Count ?? 0,
                                    contactList[i].FirstName ?? "",
                                    contactList[i].LastName ?? "",
                                    contactList[i].Organization ?? "");
                            }

                            // Log database connection error details
                            LogError(device, "Database operation failed - check connection and schema");
                            LogError(device, "Continuing extraction to gather all contacts first");

                            // Continue processing remaining batches instead of failing
                        }
                    }

                    // Aggregate batch-insert progress within the Inserting sub-phase.
                    var insertingFraction = contactBuffer.Count > 0
                        ? Math.Min((double)totalExtracted / contactBuffer.Count, 1.0)
                        : 0.0;
                    var insertingAggregate = InsertingSubPhase.AggregateAt(insertingFraction);
                    _progressReporter.UpdateSnapshotAggregate(device.Udid, (DeviceState)context.CurrentState, insertingAggregate, subPhase: InsertingSubPhase.Name);
                }
                catch (Exception ex)
                {
                    LogError(device, "Error persisting batch {BatchNumber}: {Error}",
                        batchNumber, ex.Message);
                }
            }

            // Release the insert connection's SQLite handles before the handle-resolution pass.
            ClearConnectionPool();
            LogInfo(device, "[CONNECTION_POOL] Cleared after extraction stream - releasing all pooled connections");

            // Resolve PlatformUniqueIdentifier per contact with one prepared command re-executed for every row.
            {
                LogInfo(device,
                    "[RESOLVE_HANDLES_START] Resolving PlatformUniqueIdentifier for {Count} contacts in one bulk execute",
                    contactBuffer.Count);
                var resolveSw = System.Diagnostics.Stopwatch.StartNew();

                // One statement runs per buffered contact; a contact with no matching identifier
                // of that kind gets NULL, since the subquery returns no row.
                await databasePath.ExecuteReusedCommandAsync(
                    $@"UPDATE {GeneratedMessageTable.ContactsTable}
                    SET {GeneratedMessageTable.Columns.PLATFORM_UNIQUE_IDENTIFIER} = (
                        SELECT Identifier
                        FROM ContactIdentifiers
                        WHERE ContactId = @ContactId
                        AND IdentifierKind = @IdentifierKind
                        AND DeviceUdid = @DeviceUdid
                        LIMIT 1
                    )
                    WHERE {GeneratedMessageTable.Columns.CONTACT_ID} = @ContactId
                    AND {GeneratedMessageTable.Columns.DEVICE_UDID} = @DeviceUdid;",
                    contactBuffer.Select(c =>
                    {
                        // IdentifierKind: 'wa' for WhatsApp contacts, 'sha1' for SMS/email
                        bool isWhatsApp = WhatsAppIdentifierNormalizer.IsWhatsAppContact(c.ContactId);
                        // The identifier kind is chosen from the contact ID alone; each tuple
                        // supplies the three named parameters in the SQL.
                        return (ContactId: c.ContactId,
                                IdentifierKind: isWhatsApp
                                    ? GeneratedMessageTable.Values.IDENTIFIER_KIND_WHATSAPP
                                    : GeneratedMessageTable.Values.IDENTIFIER_KIND_SHA1,
                                DeviceUdid: device.Udid);
                    }),
                    cancellationToken);

                var resolveElapsedMs = resolveSw.ElapsedMilliseconds;
                Timings.AddRows(context, TimingScope, ResolvingSubPhase.Name, contactBuffer.Count, resolveSw);
                LogInfo(device,
                    "[RESOLVE_HANDLES_END] PlatformUniqueIdentifier resolution complete for {Count} rows ElapsedMs:{Ms}",
                    contactBuffer.Count, resolveElapsedMs);

                // After the resolution loop:
                try
                {
                    // Reports 70, the start of the Resolving band, after resolution has finished;
                    // nothing reports 100 here.
                    await _progressReporter.ReportProgressAsync(
                        device,
                        DeviceState.Extracting_Contacts,
                        70L,
                        100L,
                        ResolvingSubPhase.Name,
                        cancellationToken);
                }
                catch (Exception ex)
                {
                    LogWarning(device, "Failed to report handle-resolution progress: {Error}", ex.Message);
                }
            }

            LogInfo(device, "Contact extraction complete: {Total} contacts extracted",
                totalExtracted);

            Timings.End(context, TimingScope);

            // Fire trigger to proceed to next state
            await stateManager.FireTriggerAsync(device, DeviceTrigger.ContactsCompleted, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            LogInfo(device, "Contacts extraction cancelled");
            await CancellationTriggerDispatcher.FireCancelledAsync(context, stateManager,
                ex => LogException(ex, device, "Failed to fire OperationCancelled after contacts extraction was cancelled — the backup claim is released directly instead"));
            return;
        }
        catch (Exception ex)
        {
            // Unlike the per-batch catches, an error here stops the device before linking and
            // deletion.
            LogException(ex, device, "Error during contact extraction — fatal, device must not proceed to linking/deletion");
            context.LastError = ex.Message;
            await stateManager.FireErrorTriggerAsync(device,
                $"Contacts extraction failed: {ex.Message}",
                cancellationToken);
            return;
        }
    }

    private static string DetectIdentifierType(string identifier)
    {
        return identifier.Contains('@') ? "email" : "phone";
    }

    /// <summary>
    /// Builds a map from identifier to contact ID; on a duplicate the first row read is kept. A
    /// SqliteException returns the partial map instead of throwing.
    /// </summary>
    private async Task<Dictionary<string, string>> BuildIdentifierLookupAsync(SqliteConnection connection, string udid)
    {
        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        using var command = new SqliteCommand(@"
            SELECT Identifier, ContactId
            FROM ContactIdentifiers
            WHERE DeviceUdid = @DeviceUdid", connection);
        command.Parameters.AddWithValue("@DeviceUdid", udid);

        try
        {
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var identifier = reader.GetRequired<string>("Identifier");
                var contactId = reader.GetRequired<string>("ContactId");
                if (!lookup.ContainsKey(identifier))
                {
                    lookup[identifier] = contactId;
                }
            }
        }
        catch (SqliteException)
        {
            // Return whatever was read before the failure.
        }

        return lookup;
    }
}
