/*
 * Keeps one Stateless state machine per device UDID in IStateMachineRepository, together with a
 * DeviceContext holding the device, options, progress sink, cancellation source, timings and last
 * error. CreateStateMachine builds a machine through StateMachineFactory with a transition
 * callback that stamps per-state timing and lets the backup orchestrator finish its task.
 * FireTriggerAsync and FireErrorTriggerAsync drive that machine. Status, state, context and
 * history queries go to IDeviceStatusProvider, backup start and cancel go to IBackupOrchestrator,
 * and database setup goes to IExtractionDatabaseInitializer. Every public method that takes a
 * device first rejects a null device or a blank Udid.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Backup;
using WeltaVio.Service.Interfaces.Orchestration;
using Stateless;

namespace WeltaVio.Service.Orchestration;

/// <summary>
/// Orchestrates per-device backup state machines, delegating status queries, backup
/// execution and extraction database setup to dedicated components.
/// </summary>
public sealed class DeviceStateManager : ComponentBase, IDeviceStateManager, IDisposable
{
    /// <summary>
    /// Builds the Stateless machines and receives the per-transition callback supplied by
    /// CreateStateMachine.
    /// </summary>
    private readonly StateMachineFactory _stateMachineFactory;
    /// <summary>
    /// Per-UDID store of machine, device and context; whether a device has a machine is decided
    /// only by what this holds.
    /// </summary>
    private readonly IStateMachineRepository _repository;
    private readonly IBackupOrchestrator _backupOrchestrator;
    private readonly IDeviceStatusProvider _deviceStatusProvider;
    private readonly IExtractionDatabaseInitializer _extractionDatabaseInitializer;
    /// <summary>
    /// Held so Dispose can unsubscribe it; the handler resolves this manager lazily, which avoids a
    /// constructor cycle between the two.
    /// </summary>
    private readonly DeviceEventHandler _deviceEventHandler;
    /// <summary>
    /// Supplies the database and backup paths written onto the device and onto its context.
    /// </summary>
    private readonly IDevicePathResolver _pathResolver;

    /// <summary>Constructs state manager.</summary>
    public DeviceStateManager(
        StateMachineFactory stateMachineFactory,
        IStateMachineRepository repository,
        IBackupOrchestrator backupOrchestrator,
        IDeviceStatusProvider deviceStatusProvider,
        IExtractionDatabaseInitializer extractionDatabaseInitializer,
        DeviceEventHandler deviceEventHandler,
        IDevicePathResolver pathResolver,
        ILogger<DeviceStateManager> logger)
        : base(logger, "State Manager")
    {
        _stateMachineFactory = stateMachineFactory ?? throw new ArgumentNullException(nameof(stateMachineFactory));
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _backupOrchestrator = backupOrchestrator ?? throw new ArgumentNullException(nameof(backupOrchestrator));
        _deviceStatusProvider = deviceStatusProvider ?? throw new ArgumentNullException(nameof(deviceStatusProvider));
        _extractionDatabaseInitializer = extractionDatabaseInitializer ??
                                         throw new ArgumentNullException(nameof(extractionDatabaseInitializer));
        _deviceEventHandler = deviceEventHandler ?? throw new ArgumentNullException(nameof(deviceEventHandler));
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
    }

    /// <summary>Creates a new state machine for the specified device.</summary>
    /// <remarks>
    /// An existing state machine for the device is replaced only when it is Idle; any other
    /// state means a backup is active and the call fails.
    /// </remarks>
    public object CreateStateMachine(
        Device device,
        BackupOptions options,
        IProgress<BackupProgress>? progress = null,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        options ??= new BackupOptions();
        var deviceUdid = device.Udid;

        // The device object is changed here, before the Idle check, so a call that throws below
        // still leaves DatabasePath and BackupPath updated.
        device.DatabasePath = _pathResolver.GetDatabasePath(device.Udid);
        device.BackupPath = _pathResolver.GetBackupPath(device.Udid);

        var existingStateMachine = _repository.GetStateMachine(deviceUdid);
        // An Idle machine is replaced; any other state throws. For example, a device at
        // BackupCompleted gets an InvalidOperationException and its existing machine stays in the
        // repository untouched.
        if (existingStateMachine.HasValue)
        {
            var currentState = existingStateMachine.Value.stateMachine.State;

            if (currentState != DeviceState.Idle)
            {
                var errorMessage = $"Cannot create state machine - device {deviceUdid} already has active backup in state {currentState}. Wait for current operation to complete.";

                LogError(device, errorMessage);
                throw new InvalidOperationException(errorMessage);
            }

            LogInfo(device, "Removing existing Idle state machine before creating new one");
            // The old entry is removed before the new one is stored, so its context is dropped
            // too; LastError and StateTimings start fresh in the new context.
            _repository.Remove(deviceUdid);
        }

        // The callback below captures this same context, and Store keeps it with the machine, so
        // readers going through the repository see the object the callback updates.
        var context = new DeviceContext
        {
            Device = device,
            Options = options,
            Progress = progress,
            CancellationTokenSource = cancellationTokenSource
        };

        // The callback runs on each transition. It logs the transition, stamps the timing and then
        // notifies the orchestrator, in that order.
        var stateMachine = _stateMachineFactory.CreateStateMachine(device, context,
            async transition =>
            {
                LogDebug(device, "[ONTRANSITIONED] Received: Trigger={Trigger}, Source={Source}, Destination={Destination}",
                    transition.Trigger, transition.Source, transition.Destination);
                LogInfo(device, "{Trigger} CHANGED STATE FROM : {Source} TO {Destination}", transition.Trigger,
                    transition.Source, transition.Destination);

                // Timestamp every state entry for per-state timing.
                try
                {
                    // Stored in UTC; this is the value GetStateEntryTime returns later.
                    context.StateEntryTime = DateTime.UtcNow;
                    context.StateTimings.OnStateEntered(transition.Destination, context.StateEntryTime);
                }
                catch (Exception ex)
                {
                    // A timing failure is logged and swallowed so it cannot stop the orchestrator
                    // call below.
                    LogException(ex, device, "Failed to stamp per-state timing for {Destination} (non-critical)",
                        transition.Destination);
                }

                // Runs on every transition, after the timing stamp; the orchestrator decides from
                // the destination state whether its pending backup task should complete.
                _backupOrchestrator.CompleteBackupTaskIfNeeded(device, transition.Destination, context);
            }
        );

        // From here on, FireTriggerAsync and the status queries can find this machine by the Udid.
        _repository.Store(deviceUdid, stateMachine, device, context);

        return stateMachine;
    }

    /// <summary>Fires trigger on device state machine.</summary>
    public async Task FireTriggerAsync(Device device, DeviceTrigger trigger, CancellationToken cancellationToken)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        var deviceUdid = device.Udid;

        var stateMachineEntry = _repository.GetStateMachine(deviceUdid);
        // Unlike FireErrorTriggerAsync, a missing machine is an error here, and the message tells
        // the caller to call CreateStateMachine first.
        if (!stateMachineEntry.HasValue)
        {
            var errorMessage = $"Cannot fire trigger {trigger} - no state machine exists for device {deviceUdid}. Call CreateStateMachine first.";

            LogError(device, errorMessage);
            throw new InvalidOperationException(errorMessage);
        }

        // Last access is refreshed before the trigger is validated, so a refused trigger still
        // counts as access.
        _repository.UpdateLastAccess(deviceUdid);

        var stateMachine = stateMachineEntry.Value.stateMachine;
        var oldState = stateMachine.State;

        LogDebug(device, "[STATE MACHINE] About to fire trigger {Trigger} from state {CurrentState}",
            trigger, oldState);

        // CanFire is checked first so a refusal surfaces as an InvalidOperationException naming
        // the trigger and state; DeviceIdleRecoveryCoordinator catches exactly this exception type
        // for ReturnToIdle.
        if (!stateMachine.CanFire(trigger))
        {
            // A refusal is reported to the caller, which handles it; logged as a warning only.
            var errorMessage = $"Trigger {trigger} is not permitted from state {oldState} for device {deviceUdid}";

            LogWarning(device, "[STATE MACHINE] Trigger {Trigger} not permitted from state {CurrentState}",
                trigger, oldState);
            throw new InvalidOperationException(errorMessage);
        }

        await stateMachine.FireAsync(trigger);

        var newState = stateMachine.State;
        // An unchanged state is logged at debug level and not treated as a failure; the caller
        // gets no signal either way.
        if (newState != oldState)
            LogInfo(device, "STATE CHANGED: {OldState} → {NewState} (trigger: {Trigger})", oldState, newState, trigger);
        else
            LogDebug(device,
                "STATE NOT YET CHANGED: still {State} after firing {Trigger} — transition did not apply synchronously (may be queued behind a running entry action)",
                newState, trigger);
    }

    /// <summary>Fires Error trigger on device state machine with error details</summary>
    public async Task FireErrorTriggerAsync(Device device, string errorMessage, CancellationToken cancellationToken)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        var deviceUdid = device.Udid;

        var stateMachineEntry = _repository.GetStateMachine(deviceUdid);
        // Here a missing machine only logs a warning and returns, so an error reported for an
        // unknown device is dropped without throwing.
        if (!stateMachineEntry.HasValue)
        {
            LogWarning("No state machine found for device {DeviceUdid}", deviceUdid);
            return;
        }

        _repository.UpdateLastAccess(deviceUdid);

        // LastError is set before firing, so the transition callback and later status queries
        // already see it; DeviceStatusProvider surfaces it as ErrorMessage.
        var context = _repository.GetContext(deviceUdid);
        if (context != null)
        {
            context.LastError = errorMessage;
        }

        var stateMachine = stateMachineEntry.Value.stateMachine;
        var oldState = stateMachine.State;

        // Unlike FireTriggerAsync, there is no CanFire pre-check before firing DeviceError.
        await stateMachine.FireAsync(DeviceTrigger.DeviceError);

        var newState = stateMachine.State;
        // Logged at error level whether or not the state actually changed.
        LogError(device, "State changed from {OldState} to {NewState} due to error: {ErrorMessage}",
            oldState, newState, errorMessage);
    }

    /// <summary>Gets current state of device.</summary>
    public DeviceState GetCurrentState(Device device)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        // The provider reports Idle when no machine exists for the Udid.
        return _deviceStatusProvider.GetCurrentState(device);
    }

    /// <summary>Gets entry time into current state</summary>
    public DateTime? GetStateEntryTime(Device device)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        return _deviceStatusProvider.GetStateEntryTime(device);
    }

    /// <summary>
    /// Ensures a state machine exists for the device, creating one if needed
    /// Used for observability - allows querying device context even without backup
    /// </summary>
    public void EnsureStateMachineExists(Device device)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        var deviceUdid = device.Udid;

        // Check if already exists
        if (_repository.Contains(deviceUdid))
        {
            // Even if state machine exists, ensure context has backup path set
            // This handles both new device connections AND reconnections
            var context = _repository.GetContext(deviceUdid);
            // With no context, nothing is refreshed, but the method still returns without creating
            // a machine.
            if (context != null)
            {
                // Recreate CancellationTokenSource if it was canceled (for reconnections)
                try
                {
                    // Reading Token on a disposed source throws ObjectDisposedException, which is
                    // caught below; in either case a fresh source replaces it so a reconnected
                    // device can be cancelled again.
                    var isCanceled = context.CancellationTokenSource?.Token.IsCancellationRequested ?? false;
                    if (isCanceled)
                    {
                        LogDebug("Recreating cancelled CancellationTokenSource for device {DeviceUdid}", deviceUdid);
                        context.CancellationTokenSource = new CancellationTokenSource();
                    }
                }
                catch (ObjectDisposedException)
                {
                    // If token source was disposed (due to cancellation), create a new one
                    LogDebug("Recreating disposed CancellationTokenSource for device {DeviceUdid}", deviceUdid);
                    context.CancellationTokenSource = new CancellationTokenSource();
                }

                // Always ensure backup path is set for observability
                context.BackupPath = _pathResolver.GetBackupPath(deviceUdid);
                // BackupPath is refreshed on every call, even when the machine already existed.
                LogDebug("Set backup path for existing device {DeviceUdid}: {BackupPath}", deviceUdid, context.BackupPath);
            }
            return;
        }

        // Create state machine for this device
        LogDebug("Creating state machine for device {DeviceUdid} (no previous backup in this session)", deviceUdid);
        // Reached only when the repository has no entry for the Udid; no progress sink or
        // cancellation source is passed, so the new context's CancellationTokenSource starts null.
        CreateStateMachine(device, new BackupOptions());

        // Ensure backup path is set for observability
        var newContext = _repository.GetContext(deviceUdid);
        if (newContext != null)
        {
            // The context's BackupPath is kept apart from device.BackupPath, which
            // CreateStateMachine already set from the same resolver.
            newContext.BackupPath = _pathResolver.GetBackupPath(deviceUdid);
            LogDebug("State machine created for device {DeviceUdid} with backup path: {BackupPath}", deviceUdid, newContext.BackupPath);
        }
    }

    /// <summary>Gets device context for observability - always available even without backup</summary>
    public object GetDeviceContext(Device device)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        // Returns whatever the repository holds as the context for this Udid, typed as object.
        return _deviceStatusProvider.GetDeviceContext(device);
    }

    /// <summary>Initializes extraction database for device</summary>
    public Task InitializeExtractionDatabaseAsync(Device device, CancellationToken cancellationToken)
    {
        if (device == null) throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        // Validation is the only work done here before the initializer is called.
        return _extractionDatabaseInitializer.InitializeExtractionDatabaseAsync(device, cancellationToken);
    }

    /// <summary>Starts an explicitly requested backup for the device and reports its outcome.</summary>
    public Task<BackupResult> StartBackupAsync(Device device, BackupOptions options, CancellationToken cancellationToken)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        // Every start through this manager is tagged BackupTrigger.Explicit, including those
        // coming from DeviceEventHandler's auto-backup.
        return _backupOrchestrator.StartBackupAsync(device, options, cancellationToken, BackupTrigger.Explicit);
    }

    /// <summary>Cancels ongoing backup operation for device</summary>
    public Task CancelBackupAsync(Device device, CancellationToken cancellationToken)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        // DeviceEventHandler reaches this on disconnect for states from Connected through
        // BackupCompleted.
        return _backupOrchestrator.CancelBackupAsync(device, cancellationToken);
    }

    /// <summary>Gets current status of device</summary>
    public Task<DeviceStatus> GetDeviceStatus(Device device)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        // The provider builds the status synchronously and returns it as an already completed
        // task.
        return _deviceStatusProvider.GetDeviceStatus(device);
    }

    /// <summary>Gets backup history for device</summary>
    public Task<IReadOnlyList<BackupHistoryEntry>> GetBackupHistoryAsync(Device device, CancellationToken cancellationToken)
    {
        if (device == null)
            throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid))
            throw new ArgumentException("Device UDID cannot be null or empty", nameof(device));

        // Any lookup failure is logged by the provider and then rethrown.
        return _deviceStatusProvider.GetBackupHistoryAsync(device, cancellationToken);
    }

    /// <summary>Releases resources</summary>
    public void Dispose()
    {
        // The repository is released first, then the event handler drops its coordinator
        // subscriptions.
        _repository.Dispose();
        _deviceEventHandler.Dispose();
    }
}
