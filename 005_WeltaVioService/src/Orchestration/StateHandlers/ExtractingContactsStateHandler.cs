/*
 * Runs the contacts step of the per-device extraction. It reads the address-book contacts and
 * their identifiers from the device's SQLite database in one pass and closes that connection. It
 * then writes the contacts in batches of 500 through the contact repository, followed by the
 * identifiers. The repository then makes sure each message handle has a contact, and the returned
 * map is stored on the DeviceContext for the chats step. Progress is reported in an Inserting band
 * (0–70) and a Resolving band (70–100). ContactsCompleted, the error trigger or the cancelled
 * trigger ends the state.
 */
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
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;
using WeltaVio.Core.Models;
using ContactModel = WeltaVio.Service.Models.Contact;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// State handler for contacts extraction operations.
/// Extracts contacts from backup and persists them to the database.
/// </summary>
public sealed class ExtractingContactsStateHandler : StateHandlerBase
{
    /// <summary>
    /// 1,200 contacts give batches of 500, 500 and 200.
    /// </summary>
    private const int CONTACT_BATCH_SIZE = 500; // Number of contacts to persist per database call

    /// <summary>
    /// Every timing call in this class records under this scope.
    /// </summary>
    private const string TimingScope = "Extracting_Contacts";
    /// <summary>
    /// Inserting covers 0–70 of the state's progress and Resolving 70–100. The single report at 70
    /// after handle resolution marks the move into the second band.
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
        // Dependencies are checked once here, so HandleAsync never tests them for null.
        _contactExtractor = contactExtractor ?? throw new ArgumentNullException(nameof(contactExtractor));
        _contactRepository = contactRepository ?? throw new ArgumentNullException(nameof(contactRepository));
        _progressReporter = progressReporter ?? throw new ArgumentNullException(nameof(progressReporter));
    }

    /// <summary>
    /// Reads the address-book contacts out of the ios_* tables of the device database, inserts
    /// them with their identifiers in batches, then makes sure every message handle has a contact
    /// and hands that handle → contact map on to the chats state. A failed batch is logged and
    /// skipped; any other exception but cancellation is fatal to this state.
    /// </summary>
    public override async Task HandleAsync(
        DeviceContext context,
        IDeviceStateManager stateManager,
        CancellationToken cancellationToken)
    {
        var device = context.Device;
        LogInfo(device, "Entering Extracting_Contacts state");
        // Sampled on entry, before anything in this state is written.
        context.DiskUsageTracker?.SampleExtractionDbSizeFromPath(device.DatabasePath);

        var databasePath = device.DatabasePath;

        // Only the database path is required here. An empty one fires the error trigger before the
        // try, so no sub-phase is opened.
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
            // Inserting timing starts before the read, so the extraction time is counted in this
            // sub-phase too.
            EnterSubPhase(context, TimingScope, InsertingSubPhase.Name);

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

            var totalExtracted = 0L;
            var batchNumber = 0;
            // Makes the fast-insert diagnostic below log at most once per run.
            var hasLoggedFirstRecord = false;

            // Pooling is off so the file handle is released when the reading connection is disposed.
            ContactExtractionResult extraction;
            // The block scope closes the connection before any batch is written; the writes go
            // through the repository, which is not handed this connection.
            await using (var WeltaVioDb = new SqliteConnection($"Data Source={databasePath};Mode=ReadWrite;Pooling=False"))
            {
                await WeltaVioDb.OpenAsync(cancellationToken);
                extraction = await _contactExtractor.ExtractContactsAsync(WeltaVioDb, null, cancellationToken);
            }

            // Copied into a list so the progress fraction can use its count and the chunks iterate
            // a fixed set.
            var contactBuffer = extraction.Contacts.ToList();

            foreach (var batch in contactBuffer.Chunk(CONTACT_BATCH_SIZE))
            {
                batchNumber++;
                // Checked before each batch. The batch catch excludes OperationCanceledException,
                // so a cancel reaches the outer handler.
                cancellationToken.ThrowIfCancellationRequested();

                var contactList = batch.ToList();
                LogInfo(device, "Processing contact batch {BatchNumber} with {Count} contacts. [INSERT_SUB_PHASE_START]", batchNumber, contactList.Count);

                var insertStopwatch = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    // insertedCount is only logged; totalExtracted grows by the batch size, not by
                    // this value.
                    var insertedCount = await _contactRepository.BulkInsertAsync(contactList);

                    insertStopwatch.Stop();
                    totalExtracted += contactList.Count;
                    RecordSubPhaseRows(context, TimingScope, InsertingSubPhase.Name, contactList.Count);

                    LogInfo(device, "Batch {BatchNum}: InsertContactsAsync completed in {ElapsedMs}ms with {Count} rows inserted/updated",
                        batchNumber, insertStopwatch.ElapsedMilliseconds, insertedCount);

                    // Logs the first contact id once, for the first batch that finishes under 200
                    // ms. A slower batch leaves the flag unset, so a later fast batch logs
                    // instead.
                    if (insertStopwatch.ElapsedMilliseconds < 200 && !hasLoggedFirstRecord && contactList.Count > 0)
                    {
                        var firstContact = contactList.FirstOrDefault();
                        LogWarning(device, "Batch {BatchNum}: First successful record fast insert Diagnostic: {ElapsedMs}ms for {Count} records, FirstRecord: {@Record} [INSERT_SUB_PHASE_SLOW]",
                            batchNumber, insertStopwatch.ElapsedMilliseconds, contactList.Count, firstContact?.ContactId);
                        hasLoggedFirstRecord = true;
                    }
                    if (insertStopwatch.ElapsedMilliseconds > 200)
                    {
                        LogWarning(device, "Batch {BatchNum}: InsertContactsAsync took {ElapsedMs}ms (>200ms threshold) [INSERT_SUB_PHASE_SLOW]",
                            batchNumber, insertStopwatch.ElapsedMilliseconds);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    LogError(device, "Failed to persist batch {BatchNumber} to database: {Error}",
                        batchNumber, ex.Message);

                    // Log first few contacts in the failed batch for debugging
                    for (int i = 0; i < Math.Min(3, contactList.Count); i++)
                    {
                        LogError(device, "  Failed contact {Index}: {ContactId} - Identifier: {Identifier}, Name: {Name}",
                            i,
                            contactList[i].ContactId,
                            contactList[i].Identifier ?? "",
                            contactList[i].DisplayName ?? "");
                    }

                    // The failed batch is not retried, its contacts stay out of totalExtracted,
                    // and the loop moves on.
                    LogError(device, "Continuing extraction to gather all contacts first");
                }

                // Aggregate batch-insert progress within the Inserting sub-phase.
                var insertingFraction = contactBuffer.Count > 0
                    ? Math.Min((double)totalExtracted / contactBuffer.Count, 1.0)
                    : 0.0;
                // The fraction is written contacts over all contacts, capped at 1.0, so failed
                // batches hold it back. With 1,200 contacts and batch 2 failing, it is 500/1,200 ≈
                // 0.42 after batch 2 and 700/1,200 ≈ 0.58 after batch 3. It runs after failed
                // batches too, being outside the batch try.
                var insertingAggregate = InsertingSubPhase.AggregateAt(insertingFraction);
                _progressReporter.UpdateSnapshotAggregate(device.Udid, DeviceState.Extracting_Contacts, insertingAggregate, subPhase: InsertingSubPhase.Name);
            }

            // Written once after all batches, even if some batches failed. An exception here is
            // outside the per-batch catch and fails the whole state.
            await _contactRepository.BulkInsertContactIdentifiersAsync(extraction.ContactIdentifiers);

            // Every iOS handle gets a contact (a placeholder where the address book has none); the
            // map is what the chats state resolves participants with.
            {
                LogInfo(device,
                    "[RESOLVE_HANDLES_START] Resolving handle contacts after {Count} address-book contacts",
                    contactBuffer.Count);
                // Switches timing to Resolving; the rows recorded for it are the number of handles
                // in the returned map.
                EnterSubPhase(context, TimingScope, ResolvingSubPhase.Name);
                var resolveSw = System.Diagnostics.Stopwatch.StartNew();

                // Stored on the context so the chats step can use the map without resolving
                // handles again.
                context.HandleContacts = await _contactRepository.EnsureHandleContactsExistAsync();

                RecordSubPhaseRows(context, TimingScope, ResolvingSubPhase.Name, context.HandleContacts.Count);
                LogInfo(device,
                    "[RESOLVE_HANDLES_END] Handle contacts resolved for {Count} handles ElapsedMs:{Ms}",
                    context.HandleContacts.Count, resolveSw.ElapsedMilliseconds);

                // After the resolution loop:
                try
                {
                    // Reported at 70, the lower bound of the Resolving band, once resolution has
                    // finished; no 100 report follows in this state.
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
            // Any failure outside the per-batch catch, such as the read, the identifier insert or
            // handle resolution, fails the state with its message as LastError.
            LogException(ex, device, "Error during contact extraction — fatal, device must not proceed to linking/deletion");
            context.LastError = ex.Message;
            await stateManager.FireErrorTriggerAsync(device,
                $"Contacts extraction failed: {ex.Message}",
                cancellationToken);
            return;
        }
        finally
        {
            // Runs on every path, closing the open timing sub-phases at the current UTC time.
            context.StateTimings.CloseSubPhases(DateTime.UtcNow);
        }
    }

    private static string DetectIdentifierType(string identifier)
    {
        return identifier.Contains('@') ? "email" : "phone";
    }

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
