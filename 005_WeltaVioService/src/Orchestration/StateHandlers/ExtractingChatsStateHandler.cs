/*
 * Runs the chat step of a per-device extraction state machine. It reads every chat from the
 * device's SQLite database through the chat extractor, then writes chats and their participant
 * links in batches of 500 and moves the state machine on. The handle → contact map that the
 * contacts step leaves on the DeviceContext is reused here, or rebuilt when it is absent. The
 * resulting chat row id → ChatId map is stored back on the context for later steps. Progress goes
 * to the reporter in an Inserting band and a Linking band, and timing goes to the context's
 * sub-phase records. A Conversations checkpoint is saved before ChatsCompleted fires; errors end
 * in the error trigger and cancellation in the cancelled trigger.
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
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;
using WeltaVio.Core.Models;
using ConversationModel = WeltaVio.Service.Models.Conversation;

namespace WeltaVio.Service.Orchestration.StateHandlers
{
    /// <summary>
    /// State handler for chat extraction operations.
    /// Extracts conversations and creates conversation-contact associations.
    /// </summary>
    public sealed class ExtractingChatsStateHandler : StateHandlerBase
    {
        /// <summary>
        /// Chats per persisted batch, also used below to estimate how many chats are done; 1,200
        /// chats give batches of 500, 500 and 200.
        /// </summary>
        private const int CHAT_BATCH_SIZE = 500;

        /// <summary>
        /// Every EnterSubPhase and RecordSubPhaseRows call in this class passes this same scope, so
        /// the timing entries group under one key.
        /// </summary>
        private const string TimingScope = "Extracting_Chats";
        /// <summary>
        /// Inserting owns 0–90 of the state's progress and Linking 90–100, matching the 90 and 100
        /// reports made after the batch loop.
        /// </summary>
        private static readonly ExtractionSubPhase InsertingSubPhase = new ExtractionSubPhase("Inserting", 0d, 90d);
        private static readonly ExtractionSubPhase LinkingSubPhase = new ExtractionSubPhase("Linking participants", 90d, 100d);

        private readonly IChatExtractor _chatExtractor;
        private readonly IChatRepository _chatRepository;
        private readonly IChatContactRepository _chatContactRepository;
        private readonly ICheckpointManager _checkpointManager;
        private readonly IPlaceholderContactService _placeholderContactService;
        private readonly IExtractionProgressReporter _progressReporter;
        private readonly IContactRepository _contactRepository;

        public ExtractingChatsStateHandler(
            ILogger<ExtractingChatsStateHandler> logger,
            IChatExtractor chatExtractor,
            IChatRepository chatRepository,
            IChatContactRepository chatContactRepository,
            ICheckpointManager checkpointManager,
            IPlaceholderContactService placeholderContactService,
            IExtractionProgressReporter progressReporter,
            IContactRepository contactRepository)
            : base(logger, "Extracting Chats")
        {
            // Each dependency is checked once here, so HandleAsync never tests them for null.
            _chatExtractor = chatExtractor ?? throw new ArgumentNullException(nameof(chatExtractor));
            _chatRepository = chatRepository ?? throw new ArgumentNullException(nameof(chatRepository));
            _chatContactRepository = chatContactRepository ?? throw new ArgumentNullException(nameof(chatContactRepository));
            _checkpointManager = checkpointManager ?? throw new ArgumentNullException(nameof(checkpointManager));
            _placeholderContactService = placeholderContactService ?? throw new ArgumentNullException(nameof(placeholderContactService));
            _progressReporter = progressReporter ?? throw new ArgumentNullException(nameof(progressReporter));
            _contactRepository = contactRepository ?? throw new ArgumentNullException(nameof(contactRepository));
        }

        /// <summary>
        /// Reads every chat first, then inserts it in batches with its participant links, adding
        /// placeholder contacts for participants with no contact row. A failed batch is counted and
        /// skipped, not treated as fatal, and a checkpoint is written before ChatsCompleted fires.
        /// The iOS chat → ChatId map is handed on to the messages state.
        /// </summary>
        public override async Task HandleAsync(
            DeviceContext context,
            IDeviceStateManager stateManager,
            CancellationToken cancellationToken)
        {
            var device = context.Device;
            LogInfo(device, "Entering Extracting_Chats state");

            var backupPath = context.BackupPath;
            var databasePath = device.DatabasePath;

            // Both paths are needed: the database path to open the connection and the backup path
            // for the checkpoint. Either one empty ends the state through the error trigger before
            // the try, so no timing sub-phase has been opened.
            if (string.IsNullOrEmpty(backupPath) || string.IsNullOrEmpty(databasePath))
            {
                LogError(device, "Backup path or database path not found in context");
                context.LastError = "Missing backup or database path";
                await stateManager.FireErrorTriggerAsync(device, "Missing backup or database path", cancellationToken);
                return;
            }

            try
            {
                LogInfo(device, "Starting chat extraction");
                // Timing for Inserting starts here; CloseSubPhases in the finally block ends
                // whatever sub-phases are still open, whatever the outcome.
                EnterSubPhase(context, TimingScope, InsertingSubPhase.Name);

                // Set by the contacts state; rebuilt here when extraction resumes at this state.
                var handleContacts = context.HandleContacts ??= await _contactRepository.EnsureHandleContactsExistAsync();

                // Report initial progress
                try
                {
                    // A failure to report progress is logged as a warning and never stops
                    // extraction; every ReportProgressAsync call in this method is wrapped the
                    // same way.
                    await _progressReporter.ReportProgressAsync(
                        device,
                        DeviceState.Extracting_Chats,
                        0L,
                        100L,
                        InsertingSubPhase.Name,
                        cancellationToken);
                }
                catch (Exception ex)
                {
                    LogWarning(device, "Failed to report initial progress: {Error}", ex.Message);
                }
                // totalExtracted counts only chats in batches that were written, failedCount
                // counts failed batches rather than chats, and batchNumber counts every batch
                // tried, failed or not.
                var totalExtracted = 0L;
                var failedCount = 0L;
                var batchNumber = 0;

                // Placeholders carry the handle's identifier when the participant is a known handle.
                var identifiersByContactId = handleContacts.Values
                    .Where(c => !string.IsNullOrEmpty(c.Identifier))
                    .GroupBy(c => c.ContactId, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First().Identifier!, StringComparer.Ordinal);

                // Pooling is off so disposing at the end of the method releases the file. The
                // connection stays open through the whole batch loop because the placeholder
                // service writes through it. ReadWrite mode opens an existing file only and fails
                // if it is missing.
                await using var WeltaVioDb = new SqliteConnection($"Data Source={databasePath};Mode=ReadWrite;Pooling=False");
                await WeltaVioDb.OpenAsync(cancellationToken);

                // Load all chats before the persist loop so the source read is closed before writing.
                var allChats = await _chatExtractor.ExtractChatsAsync(WeltaVioDb, handleContacts, null, cancellationToken);
                // Reuses the extractor's result when it already is a list; otherwise it is
                // materialised once, so the count and the chunks see the same chats.
                var chatList = allChats as IReadOnlyList<ChatMetadata> ?? allChats.ToList();
                // If two chats share a ChatRowId, the first one's ChatId wins; rows (7,"a") and
                // (7,"b") map 7 → "a". The map is set before any write, so it is present even when
                // batches later fail.
                context.ChatIdMap = chatList
                    .GroupBy(chat => chat.ChatRowId)
                    .ToDictionary(g => g.Key, g => g.First().ChatId);

                // Chunk never yields an empty array, and the last batch holds the remainder.
                foreach (var batch in chatList.Chunk(CHAT_BATCH_SIZE))
                {
                    batchNumber++;
                    // Checked once per batch, so a cancel takes effect between batches. The
                    // exception is excluded from the batch catch below and reaches the outer
                    // cancellation handler.
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        var batchChats = batch.ToList();
                        LogInfo(device, "Processing chat batch {BatchNumber} with {Count} chats", batchNumber, batchChats.Count);

                        // One Conversation per chat. ParticipantCount is the raw ParticipantIds
                        // count, while the link list below keeps only distinct ids. Both
                        // timestamps are taken at mapping time, and LastMessageDate starts null.
                        var conversations = batchChats.Select(chat => new ConversationModel
                        {
                            ChatId = chat.ChatId,
                            IsGroup = chat.IsGroup,
                            DisplayName = chat.DisplayName,
                            ParticipantCount = chat.ParticipantIds.Count,
                            HasCustomName = chat.HasCustomName,
                            NameRemoved = chat.NameRemoved,
                            CreatedAt = DateTime.UtcNow,
                            UpdatedAt = DateTime.UtcNow,
                            LastMessageDate = null
                        }).ToList();

                        if (conversations.Count > 0)
                        {
                            // One link per distinct participant per chat, compared ordinally, so
                            // "A" and "a" stay separate links; a chat with no participants adds
                            // none.
                            var conversationContacts = batchChats
                                .SelectMany(chat => chat.ParticipantIds.Distinct(StringComparer.Ordinal)
                                    .Select(contactId => new ChatContact { ChatId = chat.ChatId, ContactId = contactId }))
                                .ToList();

                            // Every linked participant needs a contact row (foreign key).
                            var participantIds = conversationContacts.Select(cc => cc.ContactId).Distinct(StringComparer.Ordinal).ToList();
                            if (participantIds.Count > 0)
                            {
                                // Ids are gathered across the whole batch and deduplicated before
                                // the call, so each participant is checked once per batch, through
                                // the same open connection.
                                var placeholderResult = await _placeholderContactService.CreateMissingPlaceholdersAsync(
                                    WeltaVioDb, participantIds, "(Unknown)", "placeholder:", identifiersByContactId, cancellationToken);
                                if (placeholderResult.Created > 0)
                                {
                                    LogInfo(device, "Batch {BatchNum}: created {Count} placeholder contacts for missing participants.",
                                        batchNumber, placeholderResult.Created);
                                }
                            }

                            LogInfo(device, "Batch {BatchNum}: starting InsertConversationsAsync with {ConvCount} chats to DB [INSERT_SUB_PHASE_START]",
                                batchNumber, conversations.Count);

                            var insertStopwatch = System.Diagnostics.Stopwatch.StartNew();
                            // Chats are written before the links that refer to them by ChatId.
                            // Neither call is given WeltaVioDb, and an exception from either one
                            // fails the whole batch.
                            await _chatRepository.BulkInsertAsync(device.Udid, conversations);
                            await _chatContactRepository.BulkInsertAsync(device.Udid, conversationContacts);
                            insertStopwatch.Stop();

                            // The recorded row count adds chats and links; 500 chats with 3
                            // distinct participants each record 500 + 1,500 = 2,000 rows.
                            RecordSubPhaseRows(context, TimingScope, InsertingSubPhase.Name, conversations.Count + conversationContacts.Count);
                            LogInfo(device, "Batch {BatchNum}: InsertConversationsAsync completed in {ElapsedMs}ms",
                                batchNumber, insertStopwatch.ElapsedMilliseconds);
                            // The 200 ms warning covers both bulk inserts together, since the
                            // stopwatch spans both.
                            if (insertStopwatch.ElapsedMilliseconds > 200)
                            {
                                LogWarning(device, "Batch {BatchNum}: InsertConversationsAsync took {ElapsedMs}ms (>200ms threshold) [INSERT_SUB_PHASE_SLOW]",
                                    batchNumber, insertStopwatch.ElapsedMilliseconds);
                            }

                            totalExtracted += conversations.Count;
                            LogInfo(device, "Extracted batch {BatchNumber}: {Count} conversations (total: {TotalCount})",
                                batchNumber, conversations.Count, totalExtracted);
                        }

                        // Report per-batch progress within the Inserting band.
                        {
                            // Progress comes from the batch position, not from rows written, so a
                            // batch after a failed one counts the failed chats as done. For 1,200
                            // chats, batch 3 gives min(1,500, 1,200) = 1,200 and a fraction of
                            // 1.0. The block sits inside the batch try, so a failed batch itself
                            // sends no update.
                            var extractedCount = Math.Min(batchNumber * CHAT_BATCH_SIZE, chatList.Count);
                            var fraction = chatList.Count == 0 ? 0d : (double)extractedCount / chatList.Count;
                            var aggregate = InsertingSubPhase.AggregateAt(fraction);
                            _progressReporter.UpdateSnapshotAggregate(device.Udid, DeviceState.Extracting_Chats, aggregate, InsertingSubPhase.Name);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Only the message is logged. The loop carries on with the next batch, and
                        // this batch's chats stay out of totalExtracted.
                        LogError(device, "Failed to persist chat batch {BatchNumber} to database: {Error}",
                            batchNumber, ex.Message);
                        failedCount++;
                    }
                }

                // Linking is the second sub-phase of the band (90→100%).
                try
                {
                    // The Linking band is reported directly at 90 after the loop; the links were
                    // written with each batch.
                    await _progressReporter.ReportProgressAsync(
                        device,
                        DeviceState.Extracting_Chats,
                        90L,
                        100L,
                        LinkingSubPhase.Name,
                        cancellationToken);
                }
                catch (Exception ex)
                {
                    LogWarning(device, "Failed to report post-finalize progress: {Error}", ex.Message);
                }

                // Terminal 100% so the band shows fully complete.
                try
                {
                    // Reports 100 of 100 after Linking's 90 so the band ends full; both reports
                    // run even when every batch failed.
                    await _progressReporter.ReportProgressAsync(
                        device,
                        DeviceState.Extracting_Chats,
                        100L,
                        100L,
                        "Chats excavation complete",
                        cancellationToken);
                }
                catch (Exception ex)
                {
                    LogWarning(device, "Failed to report final progress: {Error}", ex.Message);
                }

                // Samples the database file size after the chat writes; the null-conditional call
                // skips this when no tracker is attached.
                context.DiskUsageTracker?.SampleExtractionDbSizeFromPath(device.DatabasePath);
                // The checkpoint is saved even when some batches failed, marking the Conversations
                // phase as reached.
                var checkpointState = new ExtractionState
                {
                    CheckpointId = Guid.NewGuid().ToString("N"),
                    DeviceUdid = device.Udid,
                    BackupPath = backupPath,
                    CreatedAt = DateTime.UtcNow,
                    Phase = ExtractionPhase.Conversations,  // Conversations checkpoint (chats extracted)
                    TotalConversations = chatList.Count,
                    ProcessedConversations = totalExtracted
                };

                // Processed may be lower than Total: 1,200 chats with batch 2 failing store 1,200
                // and 700. A checkpoint failure goes to the general catch, and ChatsCompleted is
                // then never fired.
                await _checkpointManager.CreateCheckpointAsync(checkpointState, cancellationToken);
                LogInfo(device, "Chats checkpoint created");

                LogInfo(device, "Chat extraction complete: {Total} conversations extracted, {Failed} failed",
                    totalExtracted, failedCount);

                // Fire trigger to proceed to next state
                await stateManager.FireTriggerAsync(device, DeviceTrigger.ChatsCompleted, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                LogInfo(device, "Chat extraction cancelled");
                // Cancellation from the token checks or from any awaited call ends here. The
                // dispatcher fires the cancelled trigger and passes its own failure to this
                // logging callback.
                await CancellationTriggerDispatcher.FireCancelledAsync(context, stateManager,
                    ex => LogException(ex, device, "Failed to fire OperationCancelled after chats extraction was cancelled — the backup claim is released directly instead"));
                return;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a failed chat read or checkpoint, records its
                // message as LastError and fires the error trigger with a prefixed message.
                LogException(ex, device, "Error during chat extraction");
                context.LastError = ex.Message;
                await stateManager.FireErrorTriggerAsync(device,
                    $"Chat extraction failed: {ex.Message}", cancellationToken);
                return;
            }
            finally
            {
                // Runs on success, error and cancellation alike, closing the open timing
                // sub-phases at the current UTC time.
                context.StateTimings.CloseSubPhases(DateTime.UtcNow);
            }
        }
    }
}
