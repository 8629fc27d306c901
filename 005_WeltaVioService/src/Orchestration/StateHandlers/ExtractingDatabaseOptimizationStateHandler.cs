/*
 * Runs the database-optimization step. It opens the device's local SQLite database and runs a
 * TRUNCATE WAL checkpoint, so the write-ahead log is merged into the main file. It then counts
 * rows in the Messages, Chats, Attachments and Contacts tables to fill the context's
 * ExtractionResult. Progress is reported as three steps, timings are recorded under three
 * sub-phases, and the database size is sampled before and after the checkpoint. A missing file or
 * a failed statistics query still moves the state machine on with OptimizationCompleted. Other
 * failures fire the error trigger, and cancellation fires the cancelled trigger.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Orchestration.StateHandlers
{
    /// <summary>
    /// State handler for database optimization after extraction.
    /// Executes WAL checkpoint(TRUNCATE) to flush WAL frames back into LocalMessage.db
    /// and collects extraction statistics from it.
    /// </summary>
    public sealed class ExtractingDatabaseOptimizationStateHandler : StateHandlerBase
    {
        /// <summary>
        /// The steps are reported as 1/3 after opening, 2/3 after the checkpoint and 3/3 just
        /// before the statistics queries run.
        /// </summary>
        private const int TOTAL_OPTIMIZATION_STEPS = 3; // Open, Checkpoint, Stats (no copy step)

        /// <summary>
        /// Every sub-phase below records under this scope.
        /// </summary>
        private const string TimingScope = "Extracting_DatabaseOptimization";
        /// <summary>
        /// These names serve both as timing sub-phase names and as progress messages, so both
        /// records use the same words.
        /// </summary>
        private const string OpeningSubPhase = "Opening database";
        private const string CheckpointingSubPhase = "Checkpointing WAL";
        private const string StatisticsSubPhase = "Collecting statistics";

        private readonly IDevicePathResolver _pathResolver;
        private readonly IExtractionProgressReporter _progressReporter;

        public ExtractingDatabaseOptimizationStateHandler(
            IDevicePathResolver pathResolver,
            ILogger<ExtractingDatabaseOptimizationStateHandler> logger,
            IExtractionProgressReporter progressReporter)
            : base(logger, "DB Optimization")
        {
            // Dependencies are checked once here, so HandleAsync never tests them for null.
            _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
            _progressReporter = progressReporter ?? throw new ArgumentNullException(nameof(progressReporter));
        }

        /// <summary>
        /// Flushes the WAL of the local LocalMessage.db, populates the extraction result and
        /// fires the trigger for the next state.
        /// </summary>
        public override async Task HandleAsync(
            DeviceContext context,
            IDeviceStateManager stateManager,
            CancellationToken cancellationToken)
        {
            // A null context throws before the try, so neither trigger fires.
            if (context == null) throw new ArgumentNullException(nameof(context));

            var device = context.Device;

            try
            {
                LogInfo(device, "Checkpointing WAL file...");

                // The path comes from the resolver by device id, not from device.DatabasePath as
                // in the other extraction steps.
                var databasePath = _pathResolver.GetDatabasePath(device.Udid);

                // Record the local LocalMessage.db size after each extraction state.
                context.DiskUsageTracker?.SampleExtractionDbSizeFromPath(databasePath);

                // With no file there is nothing to checkpoint. The state still advances, and
                // context.ExtractionResult is not set on this path.
                if (!System.IO.File.Exists(databasePath))
                {
                    LogWarning(device, "Database file not found at {Path}, skipping checkpoint", databasePath);
                    await stateManager.FireTriggerAsync(device, DeviceTrigger.OptimizationCompleted, cancellationToken);
                    return;
                }

                // Counts completed steps for the 1/3, 2/3 and 3/3 reports.
                var currentStep = 0;

                StateHandlerBase.EnterSubPhase(context, TimingScope, OpeningSubPhase);
                LogDebug(device, "[DIAG] DBOptimization: Opening connection (thread={ThreadId})", System.Environment.CurrentManagedThreadId);
                // ReadWriteCreate can create a file, but the existence check above means an
                // existing file is opened here.
                var connectionString = $"Data Source={databasePath};Mode=ReadWriteCreate";

                using (var connection = new SqliteConnection(connectionString))
                {
                    await connection.OpenAsync(cancellationToken);
                    LogDebug(device, "[DIAG] DBOptimization: Connection opened successfully");

                    // Report progress for opening the database
                    currentStep++;
                    try
                    {
                        await _progressReporter.ReportProgressAsync(
                            device,
                            DeviceState.Extracting_DatabaseOptimization,
                            (long)currentStep,
                            TOTAL_OPTIMIZATION_STEPS,
                            OpeningSubPhase,
                            cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        LogWarning(device, "Failed to report progress: {Error}", ex.Message);
                    }

                    // Execute WAL checkpoint with TRUNCATE option
                    // This flushes all WAL frames back into the main database file
                    StateHandlerBase.EnterSubPhase(context, TimingScope, CheckpointingSubPhase);
                    LogDebug(device, "[DIAG] DBOptimization: About to execute wal_checkpoint(TRUNCATE)");
                    var checkpointSw = System.Diagnostics.Stopwatch.StartNew();
                    using (var command = new SqliteCommand("PRAGMA wal_checkpoint(TRUNCATE);", connection))
                    using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                    {
                        checkpointSw.Stop();
                        LogDebug(device, "[DIAG] DBOptimization: wal_checkpoint completed in {ElapsedMs}ms", checkpointSw.ElapsedMilliseconds);
                        if (await reader.ReadAsync(cancellationToken))
                        {
                            // busy is 0 when nothing blocked the checkpoint, log is the frame
                            // count in the WAL and checkpointed is the frames moved, so 0, 120,
                            // 120 is a full merge. When the database is not in WAL mode, log and
                            // checkpointed come back as -1.
                            var busy = reader.GetInt32(0);
                            var log = reader.GetInt32(1);
                            var checkpointed = reader.GetInt32(2);
                            // The merged frame count is recorded as the Checkpointing sub-phase's
                            // row count.
                            StateHandlerBase.RecordSubPhaseRows(context, TimingScope, CheckpointingSubPhase, checkpointed);

                            // A nonzero busy means another connection kept part of the log from
                            // being merged. It is logged as a warning, and the step carries on.
                            if (busy == 0)
                            {
                                LogInfo(device, "WAL checkpoint completed: {Checkpointed}/{Total} frames merged", checkpointed, log);
                            }
                            else
                            {
                                LogWarning(device, "WAL checkpoint partially blocked: {Checkpointed}/{Total} frames merged (busy={Busy})", checkpointed, log, busy);
                            }
                        }

                        // The checkpoint just merged WAL frames into the main LocalMessage.db — sample the
                        // footprint again.
                        context.DiskUsageTracker?.SampleExtractionDbSizeFromPath(databasePath);

                        // Step 2 of 3 follows the checkpoint and the second size sample.
                        currentStep++;
                        try
                        {
                            await _progressReporter.ReportProgressAsync(
                                device,
                                DeviceState.Extracting_DatabaseOptimization,
                                (long)currentStep,
                                TOTAL_OPTIMIZATION_STEPS,
                                CheckpointingSubPhase,
                                cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            LogWarning(device, "Failed to report progress: {Error}", ex.Message);
                        }

                        // Collect statistics from database
                        StateHandlerBase.EnterSubPhase(context, TimingScope, StatisticsSubPhase);
                        // Step 3 is reported before the counts run, so progress reads 3/3 while
                        // statistics are still being read.
                        currentStep++;
                        try
                        {
                            await _progressReporter.ReportProgressAsync(
                                device,
                                DeviceState.Extracting_DatabaseOptimization,
                                (long)currentStep,
                                TOTAL_OPTIMIZATION_STEPS,
                                StatisticsSubPhase,
                                cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            LogWarning(device, "Failed to report progress: {Error}", ex.Message);
                        }

                        // Query database for actual counts
                        try
                        {
                            // A failure here is contained: the fallback result below still lets
                            // the state machine proceed.
                            await PopulateExtractionResultAsync(context, connection, cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            LogWarning(device, "Failed to collect extraction statistics: {Error}", ex.Message);
                            // Fallback: populate with empty result to unblock state machine
                            context.ExtractionResult = new ExtractionResult
                            {
                                Success = true,
                                DeviceUdid = device.Udid,
                                FinalPhase = ExtractionPhase.Completed,
                                MessagesAdded = 0,
                                MessagesUpdated = 0,
                                ConversationsAdded = 0,
                                ConversationsUpdated = 0,
                                AttachmentsAdded = 0,
                                ContactsAdded = 0
                            };
                        }

                        // Fire trigger to proceed to status report state
                        await stateManager.FireTriggerAsync(device, DeviceTrigger.OptimizationCompleted, cancellationToken);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                LogInfo(device, "Database optimization cancelled");
                // Cancellation during open, checkpoint or queries ends here, and the dispatcher
                // fires the cancelled trigger.
                await CancellationTriggerDispatcher.FireCancelledAsync(context, stateManager,
                    ex => LogException(ex, device, "Failed to fire OperationCancelled after database optimization was cancelled — the backup claim is released directly instead"));
                return;
            }
            catch (Exception ex)
            {
                // Failures in opening or in the checkpoint end here with the error trigger.
                LogException(ex, device, "Error during database optimization");
                await stateManager.FireErrorTriggerAsync(device,
                    $"Database optimization failed: {ex.Message}", cancellationToken);
                return;
            }
            finally
            {
                // Close the sub-phases that are still open.
                context.StateTimings.CloseSubPhases(DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Queries the open local LocalMessage.db for extraction statistics and populates ExtractionResult.
        /// Counts messages, chats, attachments, and contacts to verify extraction success.
        /// A failing query is logged and rethrown.
        /// </summary>
        private async Task PopulateExtractionResultAsync(DeviceContext context, SqliteConnection connection, CancellationToken cancellationToken)
        {
            var device = context.Device;

            LogInfo(device, "Collecting extraction statistics from database...");

            // Counts start at zero, so a null scalar leaves the value at zero.
            long messageCount = 0;
            long conversationCount = 0;
            long attachmentCount = 0;
            long contactCount = 0;

            try
            {
                // Sequential queries against the single owned connection.
                using (var cmd = connection.CreateCommand())
                {
                    // COUNT(*) comes back from SQLite as a boxed 64-bit integer, which
                    // Convert.ToInt64 unboxes to long, and a null result becomes 0. The same
                    // pattern repeats for Chats, Attachments and Contacts.
                    cmd.CommandText = "SELECT COUNT(*) FROM Messages";
                    var result = await cmd.ExecuteScalarAsync(cancellationToken);
                    messageCount = result != null ? Convert.ToInt64(result) : 0;
                }

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM Chats";
                    var result = await cmd.ExecuteScalarAsync(cancellationToken);
                    conversationCount = result != null ? Convert.ToInt64(result) : 0;
                }

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM Attachments";
                    var result = await cmd.ExecuteScalarAsync(cancellationToken);
                    attachmentCount = result != null ? Convert.ToInt64(result) : 0;
                }

                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM Contacts";
                    var result = await cmd.ExecuteScalarAsync(cancellationToken);
                    contactCount = result != null ? Convert.ToInt64(result) : 0;
                }

                LogInfo(device,
                    "Statistics collected: {Messages} messages, {Conversations} conversations, {Attachments} attachments, {Contacts} contacts",
                    messageCount, conversationCount, attachmentCount, contactCount);
            }
            catch (Exception ex)
            {
                // Rethrown after logging, so the caller's catch builds the fallback result; any
                // one failing query discards all four counts.
                LogWarning(device, "Error querying database statistics: {Error}", ex.Message);
                throw;
            }

            // Transition to Completed phase
            context.ExtractionResult = new ExtractionResult
            {
                Success = true,
                DeviceUdid = device.Udid,
                FinalPhase = ExtractionPhase.Completed,
                MessagesAdded = messageCount,
                MessagesUpdated = 0, // Not tracked separately in this version
                ConversationsAdded = conversationCount,
                ConversationsUpdated = 0, // Not tracked separately in this version
                AttachmentsAdded = attachmentCount,
                ContactsAdded = contactCount,
                WasCancelled = false
            };

            // The Added fields hold whole-table row counts, not a difference from any earlier
            // state of the file.
            LogInfo(device, "ExtractionResult populated successfully");
        }
    }
}
