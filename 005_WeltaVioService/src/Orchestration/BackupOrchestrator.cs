using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Core.Models;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Service.Interfaces.Orchestration; // For IStateMachineRepository
using WeltaVio.Service.Exceptions;
using WeltaVio.Service.Backup;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Orchestration;

/// <summary>
/// Orchestrates backup operations using Stateless state machine
/// OWNS backup lifecycle management and state transitions
/// </summary>
public sealed class BackupOrchestrator : ComponentBase, IBackupOrchestrator
{
    private readonly IStateMachineRepository _repository;
    private readonly StateMachineFactory _stateMachineFactory;
    private readonly IDevicePathResolver _pathResolver;
    private readonly ServiceConfiguration _config;
    private readonly IDiskSpaceLevelEvaluator? _diskSpaceEvaluator;
    // When null, behavior is unchanged (no readiness gate).
    private readonly IBackupReadinessGate? _readinessGate;
    // Host shutdown token, captured once from the (optional) lifetime. Per-device
    // CancellationTokenSources are linked to this so host shutdown also cancels
    // in-flight backups; CancellationToken.None (never canceled) when no lifetime.
    private readonly CancellationToken _applicationStopping;

    /// <summary>
    /// Initializes a new instance of BackupOrchestrator
    /// </summary>
    public BackupOrchestrator(
        IStateMachineRepository repository,
        StateMachineFactory stateMachineFactory,
        IDevicePathResolver pathResolver,
        ServiceConfiguration config,
        ILogger<BackupOrchestrator> logger,
        IDiskSpaceLevelEvaluator? diskSpaceEvaluator = null,
        IBackupReadinessGate? readinessGate = null,
        IHostApplicationLifetime? lifetime = null)
        : base(logger, "Backup Orchestrator")
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _stateMachineFactory = stateMachineFactory ?? throw new ArgumentNullException(nameof(stateMachineFactory));
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _diskSpaceEvaluator = diskSpaceEvaluator;
        _readinessGate = readinessGate;
        _applicationStopping = lifetime?.ApplicationStopping ?? CancellationToken.None;
    }

    /// <summary>
    /// Starts a backup operation for a device
    /// </summary>
    public async Task<BackupResult> StartBackupAsync(Device device, BackupOptions options, CancellationToken cancellationToken, BackupTrigger trigger = BackupTrigger.Explicit)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        if (string.IsNullOrWhiteSpace(device.Udid))
        {
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));
        }

        // Readiness gate: hold this backup when the device can't satisfy it
        // right now. Returns WITHOUT entering the state machine.
        // Runs BEFORE the free-space refuse-gate (below, which throws
        // InvalidOperationException) so a held trigger never throws. Without a
        // gate (readinessGate: null) behavior is unchanged.
        if (_readinessGate != null)
        {
            var readinessDecision = await _readinessGate.EvaluateAsync(device.Udid, trigger, cancellationToken).ConfigureAwait(false);
            if (readinessDecision == BackupReadinessDecision.Hold)
            {
                LogInfo(device,
                    "Backup held by readiness gate ({Trigger}) — device not ready; not dispatching",
                    trigger);
                return new BackupResult
                {
                    Success = false,
                    Message = "Backup deferred: device is not reachable for backup right now."
                };
            }
        }

        // Backup-drive free-space gate. It never terminates a running job and
        // never touches the extraction/preview path; it only refuses *starting*
        // new backup work.
        EnsureBackupDriveHasMinimumFreeSpace(device);

        // Update paths using resolver
        device.DatabasePath = _pathResolver.GetDatabasePath(device.Udid);

        // Use provided options or create default
        options ??= new BackupOptions();

        var stateKey = device.Udid;

        // Check if another component (e.g. StateMachineSubscriber) already pre-created the context
        // This prevents overwriting a context that's already processing an event with a TCS
        var context = _repository.GetContext(stateKey);

        if (context == null)
        {
            // No context — create state machine (this stores both state machine and context)
            // Create a context first so we can pass it to the factory for error processing
            // Bind the per-device token to the host shutdown token so shutdown cancels
            // in-flight backups; the per-device Cancel() still works independently.
            var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_applicationStopping);
            context = new DeviceContext
            {
                Device = device,
                Options = options,
                Progress = null, // Will be set during scanning
                CancellationTokenSource = cancellationTokenSource
            };

            var stateMachine = _stateMachineFactory.CreateStateMachine(
                device,
                context,
                async (transition) =>
                {
                    LogDebug(device,
                        "[ONTRANSITIONED] Received: Trigger={Trigger}, Source={Source}, Destination={Destination}",
                        transition.Trigger, transition.Source, transition.Destination);
                    LogInfo(device,
                        "{Trigger} CHANGED STATE FROM : {Source} TO {Destination}",
                        transition.Trigger, transition.Source, transition.Destination);

                    // Stamp the per-state clock; the currently executing state is
                    // always the transition destination.
                    try
                    {
                        context.StateEntryTime = DateTime.UtcNow;
                        context.StateTimings.OnStateEntered(transition.Destination, context.StateEntryTime);
                    }
                    catch (Exception ex)
                    {
                        // Telemetry must never break the backup pipeline.
                        LogException(ex, device, "Failed to stamp per-state timing for {Destination} (non-critical)", transition.Destination);
                    }

                    // Complete TaskCompletionSource on successful completion
                    CompleteBackupTaskIfNeeded(device, transition.Destination, context);
                });

            // Register state machine with repository
            _repository.Store(stateKey, stateMachine, device, context);
        }
        else
        {
            // Context exists (pre-created by StateMachineSubscriber or prior backup)
            // Create a fresh CancellationTokenSource if the existing one was disposed or cancelled
            if (context.CancellationTokenSource == null || context.CancellationTokenSource.IsCancellationRequested)
            {
                context.CancellationTokenSource?.Dispose();
                context.CancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_applicationStopping);
            }

            // Refresh context with new options/device if needed
            // BackupCompletionSource is kept as-is (the subscriber may have already set it)
            context.Device = device;
            context.Options = options;
            // Fresh per-backup telemetry.
            context.StateTimings.Reset();
        }

        // Create TaskCompletionSource for waiting on backup completion and claim the
        // context's backup slot with it.
        var tcs = new TaskCompletionSource<BackupResult>();
        if (!BackupSlotClaim.TryClaim(context, tcs))
        {
            throw new BackupAlreadyInProgressException(device);
        }

        try
        {
            // Get state machine
            var stateMachineAccess = _repository.GetStateMachine(stateKey);
            if (stateMachineAccess == null)
            {
                throw new InvalidOperationException($"No state machine found for device {stateKey} after creation");
            }

            // Touch once right before the fire.
            _repository.UpdateLastAccess(stateKey);
            await stateMachineAccess.Value.stateMachine.FireAsync(DeviceTrigger.StartBackup);

            LogInfo(device, "Backup started, waiting for completion");

            // Wait for backup to complete fully (Idle → ... → Idle)
            var result = await tcs.Task;
            return result;
        }
        catch (Exception ex)
        {
            BackupSlotClaim.Release(context, tcs);
            tcs.TrySetException(ex);
            LogException(ex, device, "Failed to start backup");
            throw;
        }
    }

    /// <summary>
    /// Cancels an ongoing backup operation
    /// </summary>
    public async Task CancelBackupAsync(Device device, CancellationToken cancellationToken)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        if (string.IsNullOrWhiteSpace(device.Udid))
        {
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));
        }

        var stateKey = device.Udid;
        var context = _repository.GetContext(stateKey);
        if (context == null)
        {
            LogWarning(device, "Cannot cancel backup - no context found for device");
            return;
        }

        try
        {
            // Cancel via cancellation token
            context.CancellationTokenSource?.Cancel();

            // Clear progress state
            context.Progress = null;

            // Update state machine
            var stateMachineAccess = _repository.GetStateMachine(stateKey);
            if (stateMachineAccess == null)
            {
                LogWarning(device, "Cannot cancel backup - no state machine found for device");
                return;
            }

            // Touch once right before the fire.
            _repository.UpdateLastAccess(stateKey);
            await stateMachineAccess.Value.stateMachine.FireAsync(DeviceTrigger.Cancel);

            LogInfo(device, "Backup cancellation requested");
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to cancel backup");
            throw;
        }
    }

    /// <summary>
    /// refuse-gate — before starting a new backup, verify the
    /// BACKUP drive has free space at/above the Block threshold. Below Block →
    /// throw a typed <see cref="InvalidOperationException"/> so the caller's existing
    /// failure path handles it. Backup-authority
    /// ONLY: this is called solely from <see cref="StartBackupAsync"/>; it never
    /// touches a running job, the state machine, or the extraction/preview path.
    /// When the evaluator isn't wired (tests, older callers) → gate is off and
    /// backup behaves as before.
    /// </summary>
    private void EnsureBackupDriveHasMinimumFreeSpace(Device device)
    {
        if (_diskSpaceEvaluator is null)
        {
            return;
        }

        var thresholds = _config.Backup.DiskSpaceThresholds;

        string backupRoot;
        try
        {
            backupRoot = _pathResolver.GetBackupRootPath();
        }
        catch (Exception ex)
        {
            LogDebug(device, "Could not resolve backup root for disk-space pre-check: {Error}", ex.Message);
            return;
        }

        long? freeBytes = _diskSpaceEvaluator.TryProbeFreeBytes(backupRoot);
        if (freeBytes is null)
        {
            // Safe-null: if the probe can't report, don't refuse; proceed as before.
            LogDebug(device, "Disk-space probe returned no value for {Path}; skipping refuse-gate", backupRoot);
            return;
        }

        DiskSpaceLevel level = _diskSpaceEvaluator.Classify(freeBytes.Value);
        if (level != DiskSpaceLevel.Block)
        {
            return;
        }

        // Below Block → refuse the new backup with a typed exception (caller's
        // failure path). Raise the toast for this breach fire-and-forget; its
        // failures are only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                await _diskSpaceEvaluator.EvaluateAsync(backupRoot, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogException(ex, device, "Disk-space toast evaluation failed in refuse-gate");
            }
        })
        .ContinueWith(t => LogException(t.Exception!, device, "Disk-space toast evaluation task faulted unexpectedly"),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);

        LogWarning(device,
            "Refusing backup: backup drive is below the Block threshold ({FreeBytes} bytes free, block at {BlockBytes} bytes)",
            freeBytes.Value, thresholds.BlockBytes);
        throw new InvalidOperationException(
            $"Backup drive is full. Free up space on the backup drive and try again. " +
            $"({freeBytes.Value} bytes free; minimum required is {thresholds.BlockBytes} bytes.)");
    }

    /// <summary>
    /// Checks if state is Idle and completes the backup TaskCompletionSource if needed
    /// </summary>
    public void CompleteBackupTaskIfNeeded(Device device, DeviceState newState, object contextObj)
    {
        if (contextObj is not DeviceContext context)
        {
            return;
        }

        if (context.BackupCompletionSource == null)
        {
            return;
        }

        try
        {
            if (newState == DeviceState.Idle)
            {
                // Backup completed successfully - return result from context or create success result
                var result = context.BackupResult ?? new BackupResult
                {
                    Success = true,
                    Message = "Backup completed successfully",
                    BackupPath = context.BackupPath,
                    Duration = TimeSpan.Zero // Will be calculated by caller if needed
                };

                context.BackupCompletionSource.TrySetResult(result);
                context.BackupCompletionSource = null;
                LogDebug(device, "Backup TaskCompletionSource completed with success");
            }
            else if (newState == DeviceState.Error)
            {
                var errorMessage = context.LastError ?? "Backup failed with unknown error";
                context.BackupCompletionSource.TrySetException(
                    new InvalidOperationException(errorMessage));
                context.BackupCompletionSource = null;
                LogDebug(device, "Backup TaskCompletionSource completed with error: {ErrorMessage}", errorMessage);
            }
            else if (newState == DeviceState.Canceled)
            {
                // A run the device ended (passcode declined) hands its typed result to the waiting
                // caller; a user's cancel, which leaves no result, cancels the wait.
                if (context.BackupResult is { Success: false } ended)
                    context.BackupCompletionSource.TrySetResult(ended);
                else
                    context.BackupCompletionSource.TrySetCanceled();
                context.BackupCompletionSource = null;
                LogDebug(device, "Backup TaskCompletionSource completed on cancellation (with its result where the device ended the run)");
            }
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to complete backup TaskCompletionSource");
            context.BackupCompletionSource?.TrySetException(
                new InvalidOperationException("Failed to complete backup TaskCompletionSource", ex));
            context.BackupCompletionSource = null;
        }
    }
}
