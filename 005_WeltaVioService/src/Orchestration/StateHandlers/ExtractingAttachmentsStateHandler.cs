/*
 * Fills the attachment table for one device: it reads attachment definitions through the extractor
 * using an open SQLite connection to device.DatabasePath and the backup path, bulk-inserts them,
 * prunes rows whose IDs are no longer extracted, saves an Attachments-phase checkpoint, and only
 * then fires TransitionToComplete. Each step first enters its own timing sub-phase under one scope
 * and records its row count, and the finally block closes open sub-phases. Cancellation fires
 * OperationCancelled; any other exception stores its message in LastError and fires
 * TransitionToError. A missing backup path goes to Error before the try, so no connection is
 * opened and no sub-phase is entered.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Models;
using WeltaVio.Service.Interfaces;

using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// Handles the Extracting Attachments state.
/// Extracts attachment definitions from the backup database and bulk inserts them to the local database.
/// </summary>
public sealed class ExtractingAttachmentsStateHandler : StateHandlerBase
{
    /// <summary>Timing scope name for the attachment definition extraction phase.</summary>
    private const string TimingScope = "Extracting_Attachments";
    /// <summary>
    /// Sub-phase names entered in this order under TimingScope, each paired with a
    /// RecordSubPhaseRows call carrying that step's row count.
    /// </summary>
    private const string ReadingSubPhase = "Reading";
    private const string InsertingSubPhase = "Inserting";
    private const string PruningSubPhase = "Pruning orphans";
    private const string CheckpointingSubPhase = "Checkpointing";

    private readonly IAttachmentExtractor _attachmentExtractor;
    private readonly IAttachmentRepository _attachmentRepository;
    private readonly ICheckpointManager _checkpointManager;

    /// <inheritdoc />
    public ExtractingAttachmentsStateHandler(
        ILogger<ExtractingAttachmentsStateHandler> logger,
        IAttachmentExtractor attachmentExtractor,
        IAttachmentRepository attachmentRepository,
        ICheckpointManager checkpointManager)
        : base(logger, "Ext Attachments")
    {
        _attachmentExtractor = attachmentExtractor ?? throw new ArgumentNullException(nameof(attachmentExtractor));
        _attachmentRepository = attachmentRepository ?? throw new ArgumentNullException(nameof(attachmentRepository));
        _checkpointManager = checkpointManager ?? throw new ArgumentNullException(nameof(checkpointManager));
    }

    /// <inheritdoc />
    public override async Task HandleAsync(DeviceContext context, IDeviceStateManager stateManager, CancellationToken cancellationToken)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        var device = context.Device;
        LogInfo(device, "Entering Extracting_Attachments state");
        // The size sample is taken before any work in this state; the null-conditional skips it
        // when the context has no disk usage tracker.
        context.DiskUsageTracker?.SampleExtractionDbSizeFromPath(device.DatabasePath);

        // Get backup path from context (validated in StartingExtraction state)
        var backupPath = context.BackupPath;
        // StartingExtraction validates BackupPath before entering this state, but
        // belt-and-suspenders here in case context was created/mutated unexpectedly
        if (string.IsNullOrEmpty(backupPath))
        {
            // This return happens outside the try, so the finally that closes sub-phases does not
            // run here; none has been opened yet.
            LogError(device, "Backup path not found in context");
            context.LastError = "Backup path not available";
            await stateManager.FireTriggerAsync(device, DeviceTrigger.TransitionToError, cancellationToken);
            return;
        }

        try
        {
            LogInfo(device, "Starting attachment extraction");

            EnterSubPhase(context, TimingScope, ReadingSubPhase);

            // Extract attachments from backup
            var dbPath = device.DatabasePath;
            // Mode=ReadWrite opens an existing file without creating one, and Pooling=False keeps
            // the connection out of the pool, so disposal at the end of the try really closes the
            // file.
            var connString = $"Data Source={dbPath};Mode=ReadWrite;Pooling=False";
            await using var WeltaVioDb = new SqliteConnection(connString);
            await WeltaVioDb.OpenAsync(cancellationToken);

            var attachments = await _attachmentExtractor.ExtractAttachmentsAsync(
                WeltaVioDb, backupPath, device, cancellationToken);
            // Materialized once so the count, the bulk insert and the ID list used for pruning all
            // see the same set without enumerating the extractor's result again.
            var attachmentList = attachments.ToList();

            LogInfo(device, "Extracted {AttachmentCount} attachments from iOS backup", attachmentList.Count);
            RecordSubPhaseRows(context, TimingScope, ReadingSubPhase, attachmentList.Count);

            EnterSubPhase(context, TimingScope, InsertingSubPhase);

            // Insert attachments to local database
            var insertedCount = await _attachmentRepository.BulkInsertAsync(device.Udid, attachmentList);

            LogInfo(device, "Inserted {InsertedCount} attachments to local database", insertedCount);
            // Records the count returned by the repository, which is also stored as
            // ProcessedAttachments and can differ from the extracted count.
            RecordSubPhaseRows(context, TimingScope, InsertingSubPhase, insertedCount);

            // Prune rows from prior extractions whose source record no longer exists
            // in the extracted attachment set.
            EnterSubPhase(context, TimingScope, PruningSubPhase);
            // Receives the IDs of every extracted attachment; rows for this device whose IDs are
            // not among them are the ones reported as pruned.
            var pruned = await _attachmentRepository.DeleteOrphanAttachmentsAsync(
                device.Udid,
                attachmentList.Select(a => a.AttachmentId),
                cancellationToken);
            if (pruned > 0)
            {
                LogInfo(device,
                    "Pruned {PrunedCount} orphan attachments from prior extractions", pruned);
            }
            // Recorded even when zero, so the sub-phase always carries a row count.
            RecordSubPhaseRows(context, TimingScope, PruningSubPhase, pruned);

            EnterSubPhase(context, TimingScope, CheckpointingSubPhase);

            // Save checkpoint
            var checkpointState = new ExtractionState
            {
                CheckpointId = Guid.NewGuid().ToString("N"),
                DeviceUdid = device.Udid,
                BackupPath = backupPath,
                CreatedAt = DateTime.UtcNow,
                Phase = ExtractionPhase.Attachments,
                TotalAttachments = attachmentList.Count,
                ProcessedAttachments = insertedCount
            };

            // ChangeAnalyzer later resumes from the newest checkpoint whose BackupPath matches,
            // ignoring case, and sets ResumeFromPhase to this Phase.
            await _checkpointManager.CreateCheckpointAsync(checkpointState, cancellationToken);
            LogInfo(device, "Attachment extraction completed successfully. Attachments: {AttachmentsAdded}", insertedCount);

            // Reached only after the checkpoint is saved; a throw from checkpoint creation sends
            // the device to Error instead.
            await stateManager.FireTriggerAsync(device, DeviceTrigger.TransitionToComplete, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            LogInfo(device, "Attachment extraction cancelled");
            await stateManager.FireTriggerAsync(device, DeviceTrigger.OperationCancelled, cancellationToken);
            return;
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Attachment extraction failed");
            // ErrorStateHandler uses LastError as the broadcast and notification message.
            context.LastError = ex.Message;
            await stateManager.FireTriggerAsync(device, DeviceTrigger.TransitionToError, cancellationToken);
            return;
        }
        finally
        {
            // Uses the current time so sub-phase durations end here on success, cancellation or
            // error alike.
            context.StateTimings.CloseSubPhases(DateTime.UtcNow);
        }
    }
}
