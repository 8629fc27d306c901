using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Models;

using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// Analyzes backup changes and determines extraction strategy.
/// Automatically detects and resumes from checkpoints.
/// Handles extraction skip logic when backup unchanged.
/// Single Responsibility: Change analysis and extraction decision logic.
/// </summary>
public sealed class ChangeAnalyzer
{
    private readonly ICheckpointManager _checkpointManager;
    private readonly IChangeDetector _changeDetector;
    private readonly IConfigurationManager _configurationManager;
    private readonly INotificationService _notificationService;
    private readonly IosTableInitializer _iosTableInitializer;
    private readonly INotificationDeviceNameResolver _deviceNameResolver;
    private readonly LoggingHelper _log;

    /// <summary>
    /// Initializes a new instance of the <see cref="ChangeAnalyzer"/> class.
    /// </summary>
    public ChangeAnalyzer(
        ICheckpointManager checkpointManager,
        IChangeDetector changeDetector,
        IConfigurationManager configurationManager,
        INotificationService notificationService,
        IosTableInitializer iosTableInitializer,
        INotificationDeviceNameResolver deviceNameResolver,
        ILogger<ChangeAnalyzer> logger)
    {
        _checkpointManager = checkpointManager ?? throw new ArgumentNullException(nameof(checkpointManager));
        _changeDetector = changeDetector ?? throw new ArgumentNullException(nameof(changeDetector));
        _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _iosTableInitializer = iosTableInitializer ?? throw new ArgumentNullException(nameof(iosTableInitializer));
        _deviceNameResolver = deviceNameResolver ?? throw new ArgumentNullException(nameof(deviceNameResolver));
        ArgumentNullException.ThrowIfNull(logger);
        _log = new LoggingHelper(logger, "ChangeAnalyzer");
    }

    /// <summary>
    /// Analyzes backup changes and determines next step (extraction or completion).
    /// Automatically checks for checkpoints and resumes if found.
    /// </summary>
    public async Task AnalyzeChangesAsync(
        Device device,
        DeviceContext context,
        IDeviceStateManager stateManager,
        CancellationToken cancellationToken)
    {
        try
        {
            _log.LogInfo(device, "Analyzing backup changes");

            var backupPath = context.BackupPath;
            // BackupPath was populated when entering this state; if missing, can't proceed
            if (string.IsNullOrEmpty(backupPath))
            {
                _log.LogError(device,"Backup path not found in context");
                // A missing path returns to Idle rather than Error, so no failed attempt is
                // recorded and no error notification is sent.
                await stateManager.FireTriggerAsync(device, DeviceTrigger.TransitionToIdle, cancellationToken);
                return;
            }

            // An existing checkpoint for this backup takes priority; change detection runs only
            // when nothing was resumed.
            var wasResumed = await TryResumeFromCheckpointAsync(
                device, context, stateManager, backupPath, cancellationToken);
            if (wasResumed) return;

            // The decision is computed before the success check, so a failed backup still gets a
            // decision and may still reach extraction.
            var decision = await _changeDetector.AnalyzeChangesAsync(device, backupPath, cancellationToken);
            _log.LogInfo(device, "Change analysis completed. Decision: {Decision}", decision);

            // Storage optimization runs only for a backup that completed successfully.
            if (context.BackupResult?.Success == true)
            {
                _log.LogInfo(device, "Storage optimization will run for this backup — routing through the optimization state");
                await HandleWithOptimizationAsync(device, context, stateManager, decision, cancellationToken);
            }
            else
            {
                _log.LogInfo(device, "Storage optimization SKIPPED for this backup — the backup did not complete successfully");
                await HandleWithoutOptimizationAsync(device, context, stateManager, decision, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            _log.LogInfo(device, "Change analysis cancelled");
            // The claim is only released directly when firing OperationCancelled fails; on success
            // the Cancelled path releases it.
            await CancellationTriggerDispatcher.FireCancelledAsync(context, stateManager,
                ex => _log.LogException(ex, device, "Failed to fire OperationCancelled after change analysis was cancelled — the backup claim is released directly instead"));
        }
        catch (Exception ex)
        {
            _log.LogException(ex, device, "Error during change analysis");
            // Extraction can be retried manually from the app.
            _log.LogWarning(device, "Returning to Idle state - extraction can be retried manually from app");
            // This fire uses the caller's token, so if that token is already cancelled the fire
            // itself can throw out of the method.
            await stateManager.FireTriggerAsync(device, DeviceTrigger.TransitionToIdle, cancellationToken);
        }
    }

    /// <summary>
    /// Loads any prior extraction checkpoints for this device and resumes from the
    /// most recent one that still matches the current backup path. Cleans up stale
    /// checkpoints (different backup) and duplicates (multiple for the same backup).
    /// Returns true if a checkpoint was found and resume was wired; caller should
    /// exit. Returns false on a fresh extraction.
    /// </summary>
    private async Task<bool> TryResumeFromCheckpointAsync(
        Device device,
        DeviceContext context,
        IDeviceStateManager stateManager,
        string backupPath,
        CancellationToken cancellationToken)
    {
        var checkpoints = await _checkpointManager.ListCheckpointsAsync(cancellationToken);
        // With no checkpoints the method skips all loading and cleanup and reports a fresh
        // extraction.
        if (checkpoints.Count == 0)
        {
            return false;
        }

        // Load metadata for all checkpoints to find valid ones
        var loadedCheckpoints = new List<ExtractionState>();
        var staleCheckpointIds = new List<string>();

        foreach (var checkpointId in checkpoints)
        {
            try
            {
                // A checkpoint that throws on load is treated as stale and deleted below, so a
                // corrupt file never blocks a fresh extraction.
                var state = await _checkpointManager.LoadCheckpointAsync(
                    checkpointId, cancellationToken);

                // Check if checkpoint is for current backup
                if (string.Equals(state.BackupPath, backupPath, StringComparison.OrdinalIgnoreCase))
                {
                    loadedCheckpoints.Add(state);
                }
                else
                {
                    // Different backup - mark for cleanup
                    staleCheckpointIds.Add(checkpointId);
                }
            }
            catch (Exception ex)
            {
                // Log error and mark checkpoint as stale
                _log.LogException(ex, device, "Failed to load checkpoint {CheckpointId}, treating as stale", checkpointId);
                staleCheckpointIds.Add(checkpointId);
            }
        }

        // Clean up stale checkpoints (best-effort)
        foreach (var staleId in staleCheckpointIds)
        {
            try
            {
                // A failed delete is only logged; the stale checkpoint may be listed again on the
                // next run and retried then.
                await _checkpointManager.DeleteCheckpointAsync(
                    staleId, cancellationToken);
            }
            catch (Exception ex)
            {
                _log.LogException(ex, device, "Failed to delete stale checkpoint {CheckpointId}", staleId);
            }
        }

        if (loadedCheckpoints.Count == 0)
        {
            return false;
        }

        // Pick the most recent matching checkpoint and clean up the rest
        var mostRecentState = loadedCheckpoints.OrderByDescending(cp => cp.CreatedAt).First();
        foreach (var extraCheckpoint in loadedCheckpoints.Where(cp => !ReferenceEquals(cp, mostRecentState)))
        {
            try
            {
                await _checkpointManager.DeleteCheckpointAsync(
                    extraCheckpoint.CheckpointId, cancellationToken);
            }
            catch (Exception ex)
            {
                _log.LogException(ex, device, "Failed to delete duplicate checkpoint {CheckpointId}",
                    extraCheckpoint.CheckpointId);
            }
        }

        // Store resumption info in context
        context.ResumeFromPhase = mostRecentState.Phase;
        // ExtractionResult being non-null also makes a later Error state treat the failure as
        // extraction-phase, so no failed attempt is recorded.
        context.ExtractionResult = new ExtractionResult
        {
            DeviceUdid = device.Udid,
            ResumedFromCheckpointId = mostRecentState.CheckpointId
        };

        _log.LogInfo(device,
            "Resuming extraction from checkpoint {CheckpointId} at phase {Phase}",
            mostRecentState.CheckpointId, mostRecentState.Phase);

        // Initialize extraction DB for resumption
        await _iosTableInitializer.InitializeAsync(device, context, cancellationToken);

        // A successful backup runs storage optimization first and extraction after it;
        // otherwise extraction resumes directly.
        if (context.BackupResult?.Success == true)
        {
            // This must be set before StartOptimization fires so the optimization state knows to
            // continue into extraction afterwards.
            context.PendingExtractionTrigger = DeviceTrigger.TransitionToExtraction;
            await stateManager.FireTriggerAsync(device, DeviceTrigger.StartOptimization, cancellationToken);
        }
        else
        {
            await stateManager.FireTriggerAsync(device, DeviceTrigger.TransitionToExtraction, cancellationToken);
        }

        return true;
    }

    /// <summary>
    /// Routes incremental / full / store-only decisions through the storage
    /// optimization path.
    /// </summary>
    private async Task HandleWithOptimizationAsync(
        Device device,
        DeviceContext context,
        IDeviceStateManager stateManager,
        ExtractionDecision decision,
        CancellationToken cancellationToken)
    {
        // Store-only paths return to Idle; full/incremental bake the extraction
        // that optimization should run after.
        context.PendingExtractionTrigger = decision == ExtractionDecision.StoreOnly
            ? DeviceTrigger.TransitionToIdle
            : DeviceTrigger.TransitionToExtraction;

        // Skip iOSTable DB init for unchanged path (StoreOnly) to avoid pointless dispose/recreate cycle.
        // OptimizeStorage will run without iOSTable (proper skip behavior, not fake extraction).
        if (decision != ExtractionDecision.StoreOnly)
        {
            await _iosTableInitializer.InitializeAsync(device, context, cancellationToken);
        }

        _log.LogInfo(device,
            "Storage optimization enabled - deferring to StorageOptimizingStateHandler (decision: {Decision})", decision);

        await stateManager.FireTriggerAsync(device, DeviceTrigger.StartOptimization, cancellationToken);
    }

    /// <summary>
    /// Direct extraction flow when storage optimization does not run. Returns
    /// to Idle on no-op change, otherwise initializes the iOSTable DB and
    /// proceeds to extraction.
    /// </summary>
    private async Task HandleWithoutOptimizationAsync(
        Device device,
        DeviceContext context,
        IDeviceStateManager stateManager,
        ExtractionDecision decision,
        CancellationToken cancellationToken)
    {
        // StoreOnly = unchanged → back to Idle. Otherwise extraction is required.
        if (decision == ExtractionDecision.StoreOnly)
        {
            _log.LogInfo(device, "No extraction needed - backup unchanged since last extraction");
            // The notification is sent before the Idle transition and never throws, so its failure
            // cannot keep the device out of Idle.
            if (context.BackupResult?.Success == true)
            {
                await SendBackupCompleteNotificationAsync(device, cancellationToken);
            }
            await stateManager.FireTriggerAsync(device, DeviceTrigger.TransitionToIdle, cancellationToken);
            return;
        }

        _log.LogInfo(device, "Extraction required - initializing extraction database");

        await _iosTableInitializer.InitializeAsync(device, context, cancellationToken);

        _log.LogInfo(device, "Extraction database ready - proceeding to extraction phase");

        await stateManager.FireTriggerAsync(device, DeviceTrigger.TransitionToExtraction, cancellationToken);
    }

    /// <summary>
    /// Sends a backup-complete notification for an unchanged backup that needs
    /// no extraction. Failures are logged and swallowed: notification failure
    /// must never block transition back to Idle.
    /// </summary>
    private async Task SendBackupCompleteNotificationAsync(
        Device device,
        CancellationToken cancellationToken)
    {
        try
        {
            var config = await _configurationManager.GetConfigurationAsync(cancellationToken);
            var mode = config.Notifications.BackupComplete;

            // Either the global switch or the per-event mode being off suppresses the notification
            // before the cooldown is checked, so a suppressed send does not use up a cooldown
            // window.
            if (!config.ShowNotifications || mode == NotificationMode.Off)
            {
                return;
            }

            // The cooldown is keyed by event type and device, so each device has its own throttle.
            if (!_notificationService.CheckCooldown(
                    "BackupComplete",
                    device.Udid,
                    config.Notifications.CooldownMinutes))
            {
                _log.LogDebug(device, "Backup complete notification suppressed by cooldown");
                return;
            }

            await _notificationService.SendInfoNotificationAsync(
                _deviceNameResolver.BuildTitle(device, "Backup Complete"),
                "Backup finished successfully.",
                mode,
                cancellationToken,
                device);
        }
        catch (Exception ex)
        {
            _log.LogException(ex, device, "Failed to send backup complete notification (non-critical)");
        }
    }
}
