namespace WeltaVio.Service.Orchestration.StateHandlers;

using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Abstractions;
using WeltaVio.Service.Caching;
using WeltaVio.Service.Interfaces;
using Microsoft.Extensions.Logging;

/// <summary>
/// Extraction complete state handler.
/// Finalizes extraction workflow, generates reports, and handles cleanup.
///
/// Transitions to:
/// - Idle when complete and ready for next operation
/// - Cancelled when cancellation requested during finalization
/// </summary>
public sealed class ExtractionCompleteStateHandler : StateHandlerBase
{
    /// <summary>Pipeline event name for this state's sends — the single source of truth keying
    /// this state's per-event notification cooldown.</summary>
    internal const string EventType = "ExtractionComplete";

    private readonly IExtractionReportWriter _reportWriter;
    private readonly IDevicePathResolver _pathResolver;
    private readonly ITimeProvider _timeProvider;
    private readonly INotificationService _notificationService;
    private readonly IConfigurationManager _configurationManager;
    private readonly IBackupHistoryManager _historyManager;
    private readonly IStatusBroadcaster _statusBroadcaster;
    private readonly ICheckpointManager _checkpointManager;
    private readonly INotificationDeviceNameResolver _deviceNameResolver;
    private readonly IStateTimingsFlusher _stateTimingsFlusher;
    private readonly IMessagePageCache _messagePageCache;

    public ExtractionCompleteStateHandler(
        ILogger<ExtractionCompleteStateHandler> logger,
        IExtractionReportWriter reportWriter,
        IDevicePathResolver pathResolver,
        ITimeProvider timeProvider,
        INotificationService notificationService,
        IConfigurationManager configurationManager,
        IBackupHistoryManager historyManager,
        IStatusBroadcaster statusBroadcaster,
        ICheckpointManager checkpointManager,
        INotificationDeviceNameResolver deviceNameResolver,
        IStateTimingsFlusher stateTimingsFlusher,
        IMessagePageCache messagePageCache)
        : base(logger, "Extraction Complete")
    {
        _reportWriter = reportWriter ?? throw new ArgumentNullException(nameof(reportWriter));
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
        _historyManager = historyManager ?? throw new ArgumentNullException(nameof(historyManager));
        _statusBroadcaster = statusBroadcaster ?? throw new ArgumentNullException(nameof(statusBroadcaster));
        _checkpointManager = checkpointManager ?? throw new ArgumentNullException(nameof(checkpointManager));
        _deviceNameResolver = deviceNameResolver ?? throw new ArgumentNullException(nameof(deviceNameResolver));
        _stateTimingsFlusher = stateTimingsFlusher ?? throw new ArgumentNullException(nameof(stateTimingsFlusher));
        _messagePageCache = messagePageCache ?? throw new ArgumentNullException(nameof(messagePageCache));
    }

    /// <inheritdoc/>
    public override async Task HandleAsync(DeviceContext context, IDeviceStateManager stateManager, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context, nameof(context));

        var device = context.Device;

        try
        {
            // An early cancellation check means a cancelled run skips the report, the checkpoint
            // deletion and the history writes altogether.
            cancellationToken.ThrowIfCancellationRequested();

            // Drop the browse-page cache so the next read re-reads the fresh database rather than
            // the just-replaced one.
            _messagePageCache.Clear();

            // Write extraction report to the device backup directory
            await _reportWriter.WriteReportAsync(context, cancellationToken);

            // Delete all checkpoints on successful extraction (verification pass is a separate operation)
            await DeleteCheckpointsAsync(device, cancellationToken);

            // From here on, each step catches and logs its own failures. Only cancellation or the
            // delay and trigger below can leave this try block.
            LogInfo(device, "Extraction complete");

            // Record the on-disk database and resting footprint into backup history for the
            // UI disk-usage indicator.
            await PersistExtractionFootprintAsync(context, device);

            // Flush the state timings after the footprint has been persisted and before the
            // re-broadcast, notification and display delay below.
            await FlushStateTimingsAsync(context, device, cancellationToken);

            // Re-broadcast a complete BackupCompleted so the UI's post-backup history refresh sees
            // the freshly written footprint.
            await RebroadcastBackupCompletedAsync(context, device, cancellationToken);

            // Notify the user that their messages are ready to browse and view
            await SendExtractionCompleteNotificationAsync(device, cancellationToken);

            // Keep the view on the completed logs briefly before returning to Idle — so the UI reads
            // as a deliberate "finished" step instead of snapping straight back to the idle screen.
            await _timeProvider.DelayAsync(FailedAttemptHistoryRecorder.ExtractionCompleteDisplayDelay, cancellationToken);

            // Transition back to Idle
            await stateManager.FireTriggerAsync(device, DeviceTrigger.ReturnToIdle, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A failure to fire the cancel trigger is handed to the dispatcher's callback, so it
            // is logged as an exception rather than rethrown.
            LogInfo(device, "ExtractionComplete state handler operation cancelled");
            await CancellationTriggerDispatcher.FireCancelledAsync(context, stateManager,
                ex => LogException(ex, device, "Failed to fire OperationCancelled after ExtractionComplete was cancelled — the backup claim is released directly instead"));
        }
        catch (Exception ex)
        {
            // A general failure returns to Idle instead of firing OperationFailed, so that the
            // backup claim is still released.
            LogException(ex, device, "Error in ExtractionComplete state handler");
            // Returning to Idle retires the device and releases the backup claim.
            await ReturnToIdleAfterFailureAsync(context, stateManager);
        }
    }

    /// <summary>
    /// Transitions back to Idle after a post-extraction failure, releasing the backup claim if the
    /// transition itself cannot run.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The <c>BackupCompletionSource</c> claim is only completed upon reaching Idle. If the
    /// ReturnToIdle transition fails, the device would remain stuck in ExtractionComplete and
    /// every retry would be rejected as already in progress.
    /// </para>
    /// <para>
    /// The fallback releases the exclusive slot and marks the backup failed. It runs AFTER the
    /// transition attempt has failed, so exactly one of the two paths resolves the claim. The
    /// claim captured on entry is the one released.
    /// </para>
    /// </remarks>
    private async Task ReturnToIdleAfterFailureAsync(DeviceContext context, IDeviceStateManager stateManager)
    {
        // The transition uses CancellationToken.None, so a cancelled outer token cannot stop the
        // claim from being resolved.
        var device = context.Device;

        // Capture the claim before the transition: a state action could theoretically swap it.
        var claimOnEntry = context.BackupCompletionSource;

        // Exactly one path resolves the claim: either the Idle transition succeeds, or the Abandon
        // call runs after it has failed.
        try
        {
            await stateManager.FireTriggerAsync(device, DeviceTrigger.ReturnToIdle, CancellationToken.None);
        }
        catch (Exception triggerEx)
        {
            LogException(triggerEx, device, "Failed to return to Idle after ExtractionComplete failure — the backup claim is released directly instead");

            // The captured claim is abandoned rather than whatever the context holds now, in case
            // the failed transition replaced it.
            BackupSlotClaim.Abandon(
                context,
                claimOnEntry,
                new InvalidOperationException(
                    "Backup abandoned: ExtractionComplete failed and ReturnToIdle could not be fired.",
                    triggerEx));
        }
    }

    /// <summary>
    /// Sends a notification that extraction is complete and the user can browse messages.
    /// </summary>
    /// <param name="device">The device that was backed up.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    private async Task SendExtractionCompleteNotificationAsync(Device device, CancellationToken cancellationToken)
    {
        try
        {
            // Reload config fresh to reflect any changes made during the backup
            var config = await _configurationManager.GetConfigurationAsync(cancellationToken);
            // The mode comes from the freshly loaded configuration, so toggling notifications
            // during a long backup still takes effect here.
            var mode = config.Notifications.ExtractionComplete;
            if (!config.ShowNotifications || mode == NotificationMode.Disabled)
            {
                return;
            }

            // Honor the per-event cooldown, checked once here before sending.
            if (!_notificationService.CheckCooldown(EventType, device.Udid, config.Notifications.CooldownMinutes))
            {
                // When suppressed by cooldown, nothing is sent and the result is logged only at
                // debug level.
                LogDebug(device, "Extraction complete notification suppressed by cooldown");
                return;
            }

            await _notificationService.SendInfoNotificationAsync(
                _deviceNameResolver.BuildTitle(device, "Messages Synced"),
                "Your messages are ready to browse.",
                mode,
                cancellationToken,
                device);
        }
        catch (Exception notifyEx)
        {
            // Notification failure must not affect workflow completion
            LogException(notifyEx, device, "Failed to send extraction complete notification (non-critical)");
        }
    }

    /// <summary>
    /// Flushes the recorded state timings for the device.
    /// </summary>
    private Task FlushStateTimingsAsync(DeviceContext context, Device device, CancellationToken cancellationToken)
    {
        // The device parameter is unused. Only the context and token are passed on to the flusher.
        return _stateTimingsFlusher.FlushAsync(context, cancellationToken);
    }

    /// <summary>
    /// Persists the final extraction footprint (DB + WAL size and the resting on-disk footprint)
    /// together with the extraction counts into the device's most recent backup history entry.
    /// </summary>
    private async Task PersistExtractionFootprintAsync(DeviceContext context, Device device)
    {
        try
        {
            var dbPath = _pathResolver.GetDatabasePath(device.Udid);
            // The size is the main database file plus its -wal sidecar. For example, 40 MB plus 3
            // MB gives 43 MB. A missing file counts as 0.
            long dbSize = 0;
            try
            {
                var dbInfo = new FileInfo(dbPath);
                // Whatever was summed before an exception is kept, so a failure while probing the
                // WAL still leaves the main database size recorded.
                if (dbInfo.Exists) dbSize += dbInfo.Length;
                var walInfo = new FileInfo(dbPath + "-wal");
                if (walInfo.Exists) dbSize += walInfo.Length;
            }
            catch (Exception probeEx)
            {
                LogWarning(device, "Could not probe DB size for footprint: {Error}", probeEx.Message);
            }

            // Sample the extraction DB size into the disk usage tracker.
            context.DiskUsageTracker?.SampleExtractionDbSize(dbSize);

            // Resting on-disk footprint kept after extraction: backup tree + attachments + the
            // extraction DB/WAL (now in the per-device directory, so measured via the DB's
            // parent directory).
            long restingFootprint = 0;
            try
            {
                // Path.GetDirectoryName returns null for a root path. The empty string fallback
                // then passes through to the footprint calculator.
                var deviceDir = Path.GetDirectoryName(_pathResolver.GetDatabasePath(device.Udid)) ?? string.Empty;
                restingFootprint = Infrastructure.PhysicalFootprintCalculator.Measure(new[]
                {
                    _pathResolver.GetBackupPath(device.Udid),
                    _pathResolver.GetAttachmentsPath(device.Udid),
                    deviceDir,
                });
            }
            catch (Exception probeEx)
            {
                LogWarning(device, "Could not measure on-disk resting footprint: {Error}", probeEx.Message);
            }

            // Without an extraction result, both the message and attachment counts are written as
            // 0 instead of being left untouched.
            var messageCount = context.ExtractionResult?.MessagesAdded ?? 0;
            var attachmentCount = context.ExtractionResult?.AttachmentsAdded ?? 0;

            // Only the most recent history entry is updated, so this assumes the entry for this
            // backup is still the latest one.
            _historyManager.UpdateMostRecent(
                device.Udid,
                entry =>
                {
                    entry.ExtractionDbSizeBytes = dbSize;
                    entry.RestingFootprintBytes = restingFootprint;
                    entry.MessageCount = messageCount;
                    entry.AttachmentCount = attachmentCount;
                });
            LogInfo(device,
                "Resting footprint: {RestingBytes} bytes (DB+WAL {DbBytes} bytes)",
                restingFootprint, dbSize);
        }
        catch (Exception projEx)
        {
            // Footprint persistence is non-critical. Any failure is logged, and the completion
            // workflow carries on to the broadcast and notification.
            LogException(projEx, device, "Failed to persist extraction footprint to backup history (non-critical)");
        }

        // The work above is synchronous; the await keeps the method's Task signature.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Re-broadcasts <c>BackupCompleted</c> once extraction has finished, carrying the now-final
    /// history entry (resting footprint, DB size, high-water mark).
    /// </summary>
    /// <remarks>
    /// The duration is taken from the history entry when it has one, otherwise from the backup
    /// result, so the post-backup tail is not added to it.
    /// </remarks>
    private async Task RebroadcastBackupCompletedAsync(DeviceContext context, Device device, CancellationToken cancellationToken)
    {
        try
        {
            // If there is no history entry, the re-broadcast is skipped entirely; it never sends a
            // partial payload.
            var historyEntry = _historyManager.GetMostRecent(device);
            if (historyEntry == null)
            {
                LogDebug(device, "No history entry to re-broadcast BackupCompleted from");
                return;
            }

            // Prefer the duration recorded in history; fall back to the backup's own elapsed time.
            var backupDuration = historyEntry.Duration ?? context.BackupResult?.Duration ?? TimeSpan.Zero;

            // ActualSizeBytes is passed both as the size and as the optimized size, and
            // optimization is null because no optimization result is carried this late.
            await _statusBroadcaster.BroadcastBackupCompletedAsync(
                device,
                backupDuration,
                historyEntry.ActualSizeBytes,
                historyEntry.EndTime,
                historyEntry.UnoptimizedSizeBytes,
                historyEntry.ActualSizeBytes,
                historyEntry.DomainBreakdown,
                optimizationSummary: null,
                historyEntry.HighWaterMarkBytes,
                historyEntry.ExtractionDbSizeBytes,
                historyEntry.RestingFootprintBytes,
                historyEntry.FilesBackedUp,
                (int)historyEntry.Type,
                historyEntry.ErrorMessage,
                true,
                cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to re-broadcast BackupCompleted after extraction (non-critical)");
        }
    }

    /// <summary>
    /// Deletes all checkpoints on successful extraction completion.
    /// Verification pass is a separate operation that doesn't depend on checkpoints.
    /// </summary>
    /// <param name="device">The device that was backed up.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    private async Task DeleteCheckpointsAsync(Device device, CancellationToken cancellationToken)
    {
        try
        {
            // List all checkpoint IDs
            var checkpointIds = await _checkpointManager.ListCheckpointsAsync(cancellationToken);

            // Delete each checkpoint
            foreach (var checkpointId in checkpointIds)
            {
                // Cancellation is checked between deletions, but the OperationCanceledException is
                // swallowed by the outer catch, so the handler goes on to the footprint step.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Each deletion is isolated, so one undeletable checkpoint does not stop the
                    // others from being removed.
                    await _checkpointManager.DeleteCheckpointAsync(checkpointId, cancellationToken);
                    LogDebug(device, "Deleted checkpoint {CheckpointId} after successful extraction", checkpointId);
                }
                catch (Exception ex)
                {
                    LogException(ex, device, "Failed to delete checkpoint {CheckpointId} (non-critical)", checkpointId);
                }
            }
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to list checkpoints for deletion (non-critical)");
        }
    }
}
