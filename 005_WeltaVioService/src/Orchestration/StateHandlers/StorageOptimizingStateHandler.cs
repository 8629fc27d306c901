using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Components;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// Runs the post-backup storage-optimization sweep: iPhone-native Data Vault converts retained
/// photo/video <c>Files/</c> entries into tiny <c>.ipaGUIStub</c> pointers, freeing disk while
/// keeping WeltaVio able to transparently restore them on demand.
/// </summary>
/// <remarks>
/// Entered from <see cref="CancellationTriggerDispatcher"/> after a successful backup or
/// extraction-only run, before the <c>BackupCompleted</c>/<c>ExtractionCompleted</c> trigger
/// fires (post-backup attachments and live-photo video always run first, inside their own states).
/// Never fails the backup or extraction on its own — a catastrophic sweep failure is logged and
/// the pending trigger still fires.
/// </remarks>
public sealed class StorageOptimizingStateHandler : StateHandlerBase
{
    private readonly IStorageOptimizationSweeper _sweeper;
    private readonly IBackupHistoryManager _historyManager;
    private readonly global::WeltaVio.Core.Interfaces.IStatusBroadcaster _statusBroadcaster;

    /// <summary>
    /// Initializes a new instance of the <see cref="StorageOptimizingStateHandler"/> class.
    /// </summary>
    public StorageOptimizingStateHandler(
        IStorageOptimizationSweeper sweeper,
        IBackupHistoryManager historyManager,
        global::WeltaVio.Core.Interfaces.IStatusBroadcaster statusBroadcaster,
        ILogger<StorageOptimizingStateHandler> logger)
        : base(logger, "Storage Optimizing")
    {
        _sweeper = sweeper ?? throw new ArgumentNullException(nameof(sweeper));
        _historyManager = historyManager ?? throw new ArgumentNullException(nameof(historyManager));
        _statusBroadcaster = statusBroadcaster ?? throw new ArgumentNullException(nameof(statusBroadcaster));
    }

    /// <inheritdoc/>
    public override async Task HandleAsync(
        DeviceContext context,
        IDeviceStateManager stateManager,
        CancellationToken cancellationToken)
    {
        var device = context.Device;
        var backupDirectory = context.BackupPath;

        LogInfo(device, "Entering Backup_OptimizingStorage state");

        // Defensive: context.BackupPath is always set by the time the run reaches this state
        // (BackupComplete > Chat > Export > Attachment states all run first and never clear it),
        // so this is belt-and-braces against a programming error rather than an expected path.
        if (string.IsNullOrEmpty(backupDirectory))
        {
            LogError(device, "BackupPath not set in context — skipping sweep");
            try
            {
                // The pending trigger still fires so the run moves on even when no sweep is
                // possible.
                await FirePendingTriggerAsync(context, device, stateManager, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Preserve any queued/retry cancellation. The cancellation was consumed by
                // OptimizingStorage -> this state's Permit(cancellation, ...) overlay, so
                // CancelledStateHandler will never fire. Read the cancel context the same way
                // OnExtractOrRetryTriggeredAsync does.
                LogInfo(device, "Storage optimization cancelled while skipping sweep");
                // Cancellation is handed to the dispatcher and not rethrown, so this handler ends
                // normally.
                await CancellationTriggerDispatcher.FireCancelledAsync(
                    context, stateManager,
                    ex => LogException(ex, device, "Failed to fire OperationCancelled after storage optimization was cancelled — the backup claim is released directly instead"));
            }

            return;
        }

        StorageOptimizationSummary? summary = null;

        try
        {
            // Broadcasts use CancellationToken.None so progress reports are not cut short by the
            // run's token; the returned task is not awaited.
            var progress = new Progress<BackupProgress>(
                p => _statusBroadcaster.BroadcastBackupProgressAsync(p, CancellationToken.None));

            var sweepResult = await _sweeper.SweepAsync(backupDirectory, device, progress, cancellationToken, context.DiskUsageTracker);
            // A null result means the sweep failed outright; summary stays null and history
            // records the backup as not optimized.
            if (sweepResult is not null)
            {
                // Combine with the mid-backup saving recorded during the export phase so the
                // summary reflects ALL saved bytes, and broadcast/persist that total. Reading
                // context.BackupResult here (rather than context.MidBackupBytesSaved) avoids
                // doubling any value already merged into BackupResult by OrchestratorService.
                var midBackupBytesSaved = context.BackupResult?.MidBackupBytesSaved ?? 0;
                var midBackupFilesStubbed = context.BackupResult?.MidBackupFilesStubbed ?? 0;
                // Only the mid-backup fields are replaced; sweep figures and sizes come from the
                // sweeper unchanged.
                summary = sweepResult with
                {
                    MidBackupBytesSaved = midBackupBytesSaved,
                    MidBackupFilesStubbed = midBackupFilesStubbed,
                };
                LogInfo(device,
                    "Storage optimization complete: mid-backup {MidFiles} files / {MidBytes} bytes, sweep {SweepFiles} files / {SweepBytes} bytes, total {TotalBytes} bytes saved ({UnoptimizedBytes} → {ActualBytes})",
                    summary.MidBackupFilesStubbed, summary.MidBackupBytesSaved,
                    summary.SweepFilesStubbed, summary.SweepBytesSaved,
                    summary.BytesSaved, summary.UnoptimizedSizeBytes, summary.ActualSizeBytes);
            }
            else
            {
                LogWarning(device, "Storage optimization sweep returned null (catastrophic failure) — continuing without optimization data");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Non-cancellation exception from SweepAsync — purely non-critical, must not block the trigger.
            // OperationCanceledException must propagate so CancellationTriggerDispatcher fires
            // OperationCancelled and the queued-extraction/retry fast path still runs.
            LogException(ex, device, "Storage optimization sweep failed — continuing without optimization data");
        }

        // Persist result-derived history fields (sizes, stub counts, per-domain breakdown) independently
        // of the UI broadcast/trigger below, so a cancelled/failed broadcast or pending-trigger fire
        // cannot lose them. Runs on both the null and non-null summary paths.
        UpdateHistoryWithSweepResults(device, summary);

        try
        {
            // Broadcast goes before the trigger so the UI gets the completion figures before the
            // state moves on.
            await BroadcastCompletionAsync(context, device, summary, cancellationToken);
            await FirePendingTriggerAsync(context, device, stateManager, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Mirrors the skip-sweep cancellation path above.
            LogInfo(device, "Storage optimization cancelled before its pending trigger was fired");
            await CancellationTriggerDispatcher.FireCancelledAsync(
                context, stateManager,
                ex => LogException(ex, device, "Failed to fire OperationCancelled after storage optimization was cancelled — the backup claim is released directly instead"));
        }
    }

    /// <summary>
    /// Persists the history-bearing fields of <paramref name="summary"/> (sizes, stub counts,
    /// per-domain breakdown) on the most recent backup history entry — independently of the UI
    /// broadcast — so they survive a cancelled/failed broadcast or pending-trigger fire.
    /// </summary>
    private void UpdateHistoryWithSweepResults(Device device, StorageOptimizationSummary? summary)
    {
        try
        {
            // Only the most recent history entry for this device is changed.
            _historyManager.UpdateMostRecent(device.Udid, entry =>
            {
                if (summary is not null)
                {
                    entry.WasStorageOptimized = true;
                    entry.UnoptimizedSizeBytes = summary.UnoptimizedSizeBytes;
                    entry.ActualSizeBytes = summary.ActualSizeBytes;
                    entry.MidBackupBytesSaved = summary.MidBackupBytesSaved;
                    entry.MidBackupFilesStubbed = summary.MidBackupFilesStubbed;
                    entry.SweepBytesSaved = summary.SweepBytesSaved;
                    entry.SweepFilesStubbed = summary.SweepFilesStubbed;
                    // Copied into a new dictionary so the history entry does not share the
                    // summary's collection.
                    entry.DomainBreakdown = summary.DomainBreakdown.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }
                else
                {
                    entry.WasStorageOptimized = false;
                }
            });
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to update backup history with optimization results (non-critical)");
        }
    }

    private async Task BroadcastCompletionAsync(DeviceContext context, Device device, StorageOptimizationSummary? summary, CancellationToken cancellationToken)
    {
        try
        {
            var result = context.BackupResult;
            // Without a backup result there is nothing to report, so no completion broadcast is
            // sent.
            if (result is not null)
            {
                await _statusBroadcaster.BroadcastBackupCompletedAsync(
                    device,
                    result.Duration,
                    summary?.ActualSizeBytes ?? 0,
                    DateTime.UtcNow,
                    summary?.UnoptimizedSizeBytes ?? 0,
                    summary?.ActualSizeBytes ?? 0,
                    summary?.DomainBreakdown.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                    optimizationSummary: null,
                    highWaterMarkBytes: context.DiskUsageTracker?.PeakBytes ?? 0,
                    filesBackedUp: result.FilesBackedUp,
                    backupType: (int)BackupStatusPlist.TypeOf(result.BackupPath, device.Udid, context.Options),
                    errorMessage: result.Success ? null : result.Message,
                    errorCode: result.Success ? null : result.ErrorCode,
                    cancellationToken: cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // Cancellation is caught here too, so a cancelled broadcast is logged and the pending
            // trigger still fires.
            LogException(ex, device, "Failed to broadcast backup completion after optimization sweep (non-critical)");
        }
    }

    private async Task FirePendingTriggerAsync(DeviceContext context, Device device, IDeviceStateManager stateManager, CancellationToken cancellationToken)
    {
        // With no pending extraction trigger the run finishes as BackupCompleted.
        var trigger = context.PendingExtractionTrigger ?? DeviceTrigger.BackupCompleted;
        LogInfo(device, "Firing pending trigger: {Trigger}", trigger);
        await stateManager.FireTriggerAsync(device, trigger, cancellationToken);
    }
}
