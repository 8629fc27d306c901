/*
 * Builds one Stateless state machine per device that drives a backup and then a staged extraction,
 * starting in Idle. CreateStateMachine configures the idle, backup, extraction and terminal states
 * in turn, checks that every DeviceState value is either configured or allowlisted, and then
 * attaches the transition hook. Most states run a handler on entry through HandleStateAsync, which
 * opens a fresh DI scope, points the scope's device-context accessor at the shared DeviceContext,
 * and runs the handler with the context's cancellation token. The transition hook broadcasts every
 * state change and clears stale progress, notifications and cooldowns before any caller-supplied
 * callback runs. Because these entry actions are async, triggers must be fired with FireAsync;
 * Stateless throws if a synchronous Fire reaches an async action.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Orchestration.StateHandlers;
using Stateless;

namespace WeltaVio.Service.Orchestration;

/// <summary>
/// Factory for creating device-specific state machine instances with entry/exit logic.
/// States guide the backup and extraction workflow step by step.
/// </summary>
public class StateMachineFactory : ComponentBase
{
    /// <summary>
    /// Used to open one DI scope per handler dispatch in HandleStateAsync, so each handler gets
    /// scoped services that are disposed when that handler finishes.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// The broadcaster, notification service, extraction reporter and backup tracker below are used
    /// only by OnTransitionAsync, which runs on every transition of every machine this factory
    /// builds.
    /// </summary>
    private readonly IStatusBroadcaster _statusBroadcaster;
    private readonly INotificationService _notificationService;
    private readonly IExtractionProgressReporter _extractionProgressReporter;
    private readonly IBackupProgressTracker _backupProgressTracker;
    /// <summary>
    /// Used only on entry to BackupInitializing; the block it returns is stored on the
    /// DeviceContext and released on re-entry there or on the next entry into Idle.
    /// </summary>
    private readonly ISleepBlocker _sleepBlocker;

    /// <summary>
    /// Every <see cref="DeviceState"/> value must either be configured in
    /// <see cref="CreateStateMachine"/> or appear in this list.
    /// </summary>
    private static readonly IReadOnlySet<DeviceState> UnconfiguredStateAllowlist = new HashSet<DeviceState>
    {
        // `Paused` has no handler and no transition in this file targets it.
        DeviceState.Paused,
        // No stage extracts link-preview images (attachments cover them); the others are states
        // other parts show, which no machine state means.
        DeviceState.Extracting_LinkPreviewImages, DeviceState.Unknown, DeviceState.DataUsedUp,
        DeviceState.RestoreRequired, DeviceState.BackupCancelling, DeviceState.Unauthorized,
        DeviceState.Exporting, DeviceState.Exported
    };
    public StateMachineFactory(
        IServiceScopeFactory serviceScopeFactory,
        IStatusBroadcaster statusBroadcaster,
        INotificationService notificationService,
        IExtractionProgressReporter extractionProgressReporter,
        IBackupProgressTracker backupProgressTracker,
        ISleepBlocker sleepBlocker,
        ILogger<StateMachineFactory> logger)
        : base(logger, "StateMachine Factory")
    {
        // Every dependency is required; the logger goes to the base class without a check here.
        _serviceScopeFactory = serviceScopeFactory ?? throw new ArgumentNullException(nameof(serviceScopeFactory));
        _statusBroadcaster = statusBroadcaster ?? throw new ArgumentNullException(nameof(statusBroadcaster));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _extractionProgressReporter = extractionProgressReporter ?? throw new ArgumentNullException(nameof(extractionProgressReporter));
        _backupProgressTracker = backupProgressTracker ?? throw new ArgumentNullException(nameof(backupProgressTracker));
        _sleepBlocker = sleepBlocker ?? throw new ArgumentNullException(nameof(sleepBlocker));
    }
    /// <summary>
    /// Creates a state machine for a specific device with all state handlers configured.
    /// </summary>
    /// <param name="device">The device this state machine is for.</param>
    /// <param name="deviceContext">The device context holding working state.</param>
    /// <param name="onTransitionedCallback">
    /// Optional callback invoked on state transitions, allowing the device state manager
    /// to update its internal tracking based on machine-driven transitions.
    /// </param>
    public StateMachine<DeviceState, DeviceTrigger> CreateStateMachine(
        Device device,
        DeviceContext deviceContext,
        Func<StateMachine<DeviceState, DeviceTrigger>.Transition, Task>? onTransitionedCallback = null)
    {
        if (device == null) throw new ArgumentNullException(nameof(device));
        if (deviceContext == null) throw new ArgumentNullException(nameof(deviceContext));

        // Every machine starts in Idle; Stateless does not run entry actions for the initial
        // state, so Idle's cleanup only runs when Reset later brings the machine back.
        var machine = new StateMachine<DeviceState, DeviceTrigger>(DeviceState.Idle);

        // Tracks which DeviceState values this factory explicitly configures, so a
        // state left without configuration is caught when the machine is created.
        var configured = new HashSet<DeviceState>();

        // Each call configures a distinct set of states and Permit may name states not yet
        // configured, so their order does not matter, but all four must run before the check
        // below.
        ConfigureIdleState(machine, deviceContext, configured);
        ConfigureBackupStates(machine, device, deviceContext, configured);
        ConfigureExtractionStates(machine, device, deviceContext, configured);
        ConfigureTerminalStates(machine, device, deviceContext, configured);

        // Throws InvalidOperationException when a DeviceState value has neither configuration nor
        // an allowlist entry, so the gap shows on the first machine created rather than as an
        // unhandled trigger later.
        AssertAllStatesConfigured(configured);
        // Wired after the check, so a machine that fails it never gets the hook.
        WireTransitionCallback(machine, device, onTransitionedCallback);
        return machine;
    }

    private static void ConfigureIdleState(
        StateMachine<DeviceState, DeviceTrigger> machine,
        DeviceContext deviceContext,
        ISet<DeviceState> configured)
    {
        // Only two triggers leave Idle: AttemptBackup starts a device backup, and
        // LocalBackupDetected skips straight to extraction; any other trigger here is unhandled,
        // which Stateless turns into an exception by default.
        machine.Configure(DeviceState.Idle)
            .OnEntry(() =>
            {
                // Runs each time Reset returns here from BackupComplete, StorageOptimizing,
                // ExtractionComplete, Cancelled or Error, clearing the previous run's data and
                // releasing any sleep block the backup took.
                deviceContext.Run.Reset();
                deviceContext.ExtractionResult = null;
                // Nulled after disposal so a later entry into Idle or BackupInitializing does not
                // dispose the same block again.
                deviceContext.SessionSleepBlock?.Dispose();
                deviceContext.SessionSleepBlock = null;
            })
            // Every run starts here: its start is stamped, and only a backup sets the preparing start
            // again, so a run without one reports its own start rather than the previous backup's.
            .OnExit(() =>
            {
                deviceContext.PreparingPhaseStartTime = null;
                deviceContext.Run.EnsureStarted(DateTime.UtcNow);
            })
            .Permit(DeviceTrigger.AttemptBackup, DeviceState.BackupInitializing)
            .Permit(DeviceTrigger.LocalBackupDetected, DeviceState.ExtractingContacts);

        // Recorded for AssertAllStatesConfigured; a state configured without this Add would still
        // be reported as missing.
        configured.Add(DeviceState.Idle);
    }

    private void ConfigureBackupStates(
        StateMachine<DeviceState, DeviceTrigger> machine,
        Device device,
        DeviceContext deviceContext,
        ISet<DeviceState> configured)
    {
        // The two entry actions run in the order registered: the sleep block is swapped first,
        // then the initializing handler runs. PermitReentry makes AttemptBackup exit and re-enter
        // this state, so both run again; BackupStatus is ignored here instead of being unhandled.
        machine.Configure(DeviceState.BackupInitializing)
            .OnEntry(() =>
            {
                // Disposing first keeps at most one block on this context when AttemptBackup
                // re-enters or RestartBackup comes back here.
                deviceContext.SessionSleepBlock?.Dispose();
                deviceContext.SessionSleepBlock = _sleepBlocker.Block("session of " + device.Udid);
            })
            .OnEntryAsync(async () => await HandleStateAsync<BackupInitializingStateHandler>(device.Udid, deviceContext))
            .PermitReentry(DeviceTrigger.AttemptBackup)
            .Permit(DeviceTrigger.WaitForPasscode, DeviceState.BackupWaitingForPasscode)
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled)
            .Permit(DeviceTrigger.Error, DeviceState.Error)
            .Ignore(DeviceTrigger.BackupStatus);
        configured.Add(DeviceState.BackupInitializing);

        // Leaving this state by any trigger makes OnTransitionAsync dismiss the passcode
        // notification; the first BackupProgress moves on to BackupPreparing, and RestartBackup
        // goes back to BackupInitializing.
        machine.Configure(DeviceState.BackupWaitingForPasscode)
            .OnEntryAsync(async () => await HandleStateAsync<BackupWaitingForPasscodeStateHandler>(device.Udid, deviceContext))
            .Permit(DeviceTrigger.BackupProgress, DeviceState.BackupPreparing)
            .Permit(DeviceTrigger.RestartBackup, DeviceState.BackupInitializing)
            .Permit(DeviceTrigger.PasscodeTimeout, DeviceState.Cancelled)
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled)
            .Permit(DeviceTrigger.Error, DeviceState.Error);
        configured.Add(DeviceState.BackupWaitingForPasscode);

        // Repeated BackupProgress triggers are ignored once here instead of throwing; the first
        // BackupStatus moves on to BackupInProgress.
        machine.Configure(DeviceState.BackupPreparing)
            .OnEntryAsync(async () => await HandleStateAsync<BackupPreparingStateHandler>(device.Udid, deviceContext))
            .Ignore(DeviceTrigger.BackupProgress)
            .Permit(DeviceTrigger.BackupStatus, DeviceState.BackupInProgress)
            .Permit(DeviceTrigger.RestartBackup, DeviceState.BackupInitializing)
            .Permit(DeviceTrigger.PasscodeTimeout, DeviceState.Cancelled)
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled)
            .Permit(DeviceTrigger.Error, DeviceState.Error);
        configured.Add(DeviceState.BackupPreparing);

        // PasscodeTimeout is not accepted in this state, so it is unhandled once the backup is in
        // progress.
        machine.Configure(DeviceState.BackupInProgress)
            .OnEntryAsync(async () => await HandleStateAsync<BackupInProgressStateHandler>(device.Udid, deviceContext))
            .Permit(DeviceTrigger.BackupFinalizing, DeviceState.BackupFinalizing)
            .Permit(DeviceTrigger.RestartBackup, DeviceState.BackupInitializing)
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled)
            .Permit(DeviceTrigger.Error, DeviceState.Error);
        configured.Add(DeviceState.BackupInProgress);

        // Has no entry handler; it waits for BackupComplete and ignores repeated BackupFinalizing
        // triggers.
        machine.Configure(DeviceState.BackupFinalizing)
            .Ignore(DeviceTrigger.BackupFinalizing)
            .Permit(DeviceTrigger.BackupComplete, DeviceState.BackupComplete)
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled)
            .Permit(DeviceTrigger.Error, DeviceState.Error);
        configured.Add(DeviceState.BackupFinalizing);

        // After a completed backup the machine can go to extraction, optimize storage first, be
        // cancelled or reset to Idle; Error is not among its permitted triggers.
        machine.Configure(DeviceState.BackupComplete)
            .OnEntryAsync(async () => await HandleStateAsync<BackupCompleteStateHandler>(device.Udid, deviceContext))
            .Permit(DeviceTrigger.LocalBackupDetected, DeviceState.ExtractingContacts)
            .Permit(DeviceTrigger.OptimizeStorage, DeviceState.StorageOptimizing)
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled)
            .Permit(DeviceTrigger.Reset, DeviceState.Idle);
        configured.Add(DeviceState.BackupComplete);

        // Optimizing storage can still continue into extraction or reset to Idle, so it does not
        // close the extraction path.
        machine.Configure(DeviceState.StorageOptimizing)
            .OnEntryAsync(async () => await HandleStateAsync<StorageOptimizingStateHandler>(device.Udid, deviceContext))
            .Permit(DeviceTrigger.LocalBackupDetected, DeviceState.ExtractingContacts)
            .Permit(DeviceTrigger.Reset, DeviceState.Idle)
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled)
            .Permit(DeviceTrigger.Error, DeviceState.Error);
        configured.Add(DeviceState.StorageOptimizing);
    }

    /// <summary>
    /// Extraction is a fixed chain advanced by ExtractionStageComplete: contacts, chats, messages,
    /// attachments, deletion detection, index update, validation, denormalization, database
    /// optimization, then ExtractionComplete. ExtractionFailed from any stage goes to Error; only
    /// the contacts, chats and database-optimization stages also accept the plain Error trigger.
    /// </summary>
    private void ConfigureExtractionStates(
        StateMachine<DeviceState, DeviceTrigger> machine,
        Device device,
        DeviceContext deviceContext,
        ISet<DeviceState> configured)
    {
        // Entered from Idle, BackupComplete or StorageOptimizing; on each entry OnTransitionAsync
        // resets extraction progress and the completion cooldowns.
        machine.Configure(DeviceState.ExtractingContacts)
            .OnEntryAsync(async () => await HandleStateAsync<ExtractingContactsStateHandler>(device.Udid, deviceContext))
            // The handler reports failures through FireErrorTriggerAsync (DeviceError).
            .Permit(DeviceTrigger.Error, DeviceState.Error)
            .Permit(DeviceTrigger.ExtractionStageComplete, DeviceState.ExtractingChats)
            .Permit(DeviceTrigger.ExtractionFailed, DeviceState.Error)
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled);
        configured.Add(DeviceState.ExtractingContacts);

        machine.Configure(DeviceState.ExtractingChats)
            .OnEntryAsync(async () => await HandleStateAsync<ExtractingChatsStateHandler>(device.Udid, deviceContext))
            // The handler reports failures through FireErrorTriggerAsync (DeviceError).
            .Permit(DeviceTrigger.Error, DeviceState.Error)
            .Permit(DeviceTrigger.ExtractionStageComplete, DeviceState.ExtractingMessages)
            .Permit(DeviceTrigger.ExtractionFailed, DeviceState.Error)
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled);
        configured.Add(DeviceState.ExtractingChats);

        machine.Configure(DeviceState.ExtractingMessages)
            .OnEntryAsync(async () => await HandleStateAsync<ExtractingMessagesStateHandler>(device.Udid, deviceContext))
            .Permit(DeviceTrigger.ExtractionStageComplete, DeviceState.ExtractingAttachments)
            .Permit(DeviceTrigger.ExtractionFailed, DeviceState.Error)
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled);
        configured.Add(DeviceState.ExtractingMessages);

        machine.Configure(DeviceState.ExtractingAttachments)
            .OnEntryAsync(async () => await HandleStateAsync<ExtractingAttachmentsStateHandler>(device.Udid, deviceContext))
            .Permit(DeviceTrigger.ExtractionStageComplete, DeviceState.ExtractingDeletionDetection)
            .Permit(DeviceTrigger.ExtractionFailed, DeviceState.Error)
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled);
        configured.Add(DeviceState.ExtractingAttachments);

        machine.Configure(DeviceState.ExtractingDeletionDetection)
            .OnEntryAsync(async () => await HandleStateAsync<ExtractingDeletionDetectionStateHandler>(device.Udid, deviceContext))
            .Permit(DeviceTrigger.ExtractionStageComplete, DeviceState.ExtractingIndexUpdate)
            .Permit(DeviceTrigger.ExtractionFailed, DeviceState.Error)
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled);
        configured.Add(DeviceState.ExtractingDeletionDetection);

        machine.Configure(DeviceState.ExtractingIndexUpdate)
            .OnEntryAsync(async () => await HandleStateAsync<ExtractingIndexUpdateStateHandler>(device.Udid, deviceContext))
            .Permit(DeviceTrigger.ExtractionStageComplete, DeviceState.ExtractingValidation)
            .Permit(DeviceTrigger.ExtractionFailed, DeviceState.Error)
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled);
        configured.Add(DeviceState.ExtractingIndexUpdate);

        machine.Configure(DeviceState.ExtractingValidation)
            .OnEntryAsync(async () => await HandleStateAsync<ExtractingValidationStateHandler>(device.Udid, deviceContext))
            .Permit(DeviceTrigger.ExtractionStageComplete, DeviceState.ExtractingDenormalization)
            .Permit(DeviceTrigger.ExtractionFailed, DeviceState.Error)
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled);
        configured.Add(DeviceState.ExtractingValidation);

        machine.Configure(DeviceState.ExtractingDenormalization)
            .OnEntryAsync(async () => await HandleStateAsync<ExtractingDenormalizationStateHandler>(device.Udid, deviceContext))
            .Permit(DeviceTrigger.ExtractionStageComplete, DeviceState.ExtractingDatabaseOptimization)
            .Permit(DeviceTrigger.ExtractionFailed, DeviceState.Error)
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled);
        configured.Add(DeviceState.ExtractingDenormalization);

        machine.Configure(DeviceState.ExtractingDatabaseOptimization)
            .OnEntryAsync(async () => await HandleStateAsync<ExtractingDatabaseOptimizationStateHandler>(device.Udid, deviceContext))
            // The handler reports failures through FireErrorTriggerAsync (DeviceError).
            .Permit(DeviceTrigger.Error, DeviceState.Error)
            .Permit(DeviceTrigger.ExtractionStageComplete, DeviceState.ExtractionComplete)
            .Permit(DeviceTrigger.ExtractionFailed, DeviceState.Error)
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled);
        configured.Add(DeviceState.ExtractingDatabaseOptimization);

        // Final extraction state; only Cancel or Reset leave it, and Reset leads to Idle where the
        // run's data is cleared.
        machine.Configure(DeviceState.ExtractionComplete)
            .OnEntryAsync(async () => await HandleStateAsync<ExtractionCompleteStateHandler>(device.Udid, deviceContext))
            .Permit(DeviceTrigger.Cancel, DeviceState.Cancelled)
            .Permit(DeviceTrigger.Reset, DeviceState.Idle);
        configured.Add(DeviceState.ExtractionComplete);
    }

    /// <summary>
    /// Cancelled and Error run their handlers on entry and leave only by Reset to Idle; neither
    /// releases the sleep block taken in BackupInitializing, which lasts until Idle is entered.
    /// </summary>
    private void ConfigureTerminalStates(
        StateMachine<DeviceState, DeviceTrigger> machine,
        Device device,
        DeviceContext deviceContext,
        ISet<DeviceState> configured)
    {
        // A repeated Cancel is ignored here so a second cancel request does not throw; Error has
        // no such ignore.
        machine.Configure(DeviceState.Cancelled)
            .OnEntryAsync(async () => await HandleStateAsync<CancelledStateHandler>(device.Udid, deviceContext))
            .Permit(DeviceTrigger.Reset, DeviceState.Idle)
            .Ignore(DeviceTrigger.Cancel);
        configured.Add(DeviceState.Cancelled);

        machine.Configure(DeviceState.Error)
            .OnEntryAsync(async () => await HandleStateAsync<ErrorStateHandler>(device.Udid, deviceContext))
            .Permit(DeviceTrigger.Reset, DeviceState.Idle);
        configured.Add(DeviceState.Error);
    }

    /// <summary>
    /// Stateless raises this hook after the source state's exit actions and before the
    /// destination's entry actions, so broadcasts and cleanup happen before the new state's handler
    /// runs.
    /// </summary>
    private void WireTransitionCallback(
        StateMachine<DeviceState, DeviceTrigger> machine,
        Device device,
        Func<StateMachine<DeviceState, DeviceTrigger>.Transition, Task>? onTransitionedCallback)
    {
        if (onTransitionedCallback is not null)
        {
            machine.OnTransitionedAsync(async transition =>
            {
                // The factory's bookkeeping is awaited first, so the caller's callback runs after
                // the broadcast; if the bookkeeping throws, the caller's callback is skipped.
                await OnTransitionAsync(device, transition);
                await onTransitionedCallback(transition);
            });
        }
        else
        {
            machine.OnTransitionedAsync(transition => OnTransitionAsync(device, transition));
        }
    }

    private static void AssertAllStatesConfigured(IReadOnlySet<DeviceState> configured)
    {
        // Example: if a new DeviceState value were neither configured nor allowlisted, this array
        // would hold that one value and every CreateStateMachine call would throw and name it.
        var unconfigured = Enum.GetValues<DeviceState>()
            .Where(state => !configured.Contains(state) && !UnconfiguredStateAllowlist.Contains(state))
            .ToArray();

        if (unconfigured.Length > 0)
        {
            throw new InvalidOperationException(
                $"StateMachineFactory is missing configuration for DeviceState(s): " +
                $"{string.Join(", ", unconfigured)}. " +
                $"Every DeviceState must be configured in CreateStateMachine, or added to " +
                $"{nameof(UnconfiguredStateAllowlist)} with a documented reason.");
        }
    }
    /// <summary>
    /// The checks are independent and several can apply to one transition. Example: RestartBackup
    /// from BackupWaitingForPasscode dismisses the passcode notification and resets its cooldown,
    /// then clears the backup tracker because the destination is BackupInitializing.
    /// </summary>
    private async Task OnTransitionAsync(
        Device device,
        StateMachine<DeviceState, DeviceTrigger>.Transition transition)
    {
        // Broadcast the state change to listeners
        await _statusBroadcaster.BroadcastStateChangeAsync(device, transition.Destination, transition.Source);

        // Dismiss passcode-required notification and clear cooldown when transitioning out of WaitingForPasscode
        if (transition.Source == DeviceState.BackupWaitingForPasscode)
        {
            // The notification id is built from the device Udid, so only a notification shown
            // under the same string is dismissed.
            _notificationService.DismissNotification($"passcode-required-{device.Udid}");
            _notificationService.ResetCooldown("PasscodeRequired");
        }

        // Clear stale backup state when a new backup attempt starts
        if (transition.Destination == DeviceState.BackupInitializing)
        {
            // Also runs on AttemptBackup re-entry, whose transition has BackupInitializing as both
            // source and destination.
            _backupProgressTracker.ClearDeviceState(device);
        }

        // Clear backup progress state when the backup moves from preparing to in progress
        if (transition.Source == DeviceState.BackupPreparing && transition.Destination == DeviceState.BackupInProgress)
        {
            // Cleared again at this boundary so the tracker starts empty for the in-progress
            // phase.
            _backupProgressTracker.ClearDeviceState(device);
        }

        // Reset stale progress when extraction starts
        if (transition.Destination == DeviceState.ExtractingContacts)
        {
            // Runs on every path into extraction, whether from Idle, BackupComplete or
            // StorageOptimizing.
            _extractionProgressReporter.ResetForDevice(device);
            _backupProgressTracker.ClearDeviceState(device);

            // Reset cooldowns now that the new backup/extraction cycle is starting
            _notificationService.ResetCooldown("ExtractionComplete");
            _notificationService.ResetCooldown("BackupComplete");
        }
    }
    /// <summary>
    /// Runs one state's handler: it creates THandler in a new scope, passes it this device's
    /// context, a state manager and the context's token, and awaits it; a failure releases the
    /// backup claim and is rethrown to the FireAsync caller.
    /// </summary>
    private async Task HandleStateAsync<THandler>(
        string deviceUdid,
        DeviceContext deviceContext) where THandler : IStateHandler
    {
        // Used only in log text and in the abandonment message.
        var handlerName = typeof(THandler).Name;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        LogDebug(deviceContext.Device, "[DIAG] HandleStateAsync ENTER: {Handler} (thread={ThreadId})", handlerName, Environment.CurrentManagedThreadId);

        // Captured so the failure path can release this dispatch's claim only.
        var claimOnEntry = deviceContext.BackupCompletionSource;

        try
        {
            // The scope lives only for this handler call and is disposed asynchronously when the
            // try block ends, on success or failure.
            await using var scope = _serviceScopeFactory.CreateAsyncScope();
            var contextAccessor = scope.ServiceProvider.GetRequiredService<Service.Interfaces.IDeviceContextAccessor>();
            // Set before the handler is constructed so scoped services its constructor pulls from
            // this scope can already read this device's context.
            contextAccessor.Current = deviceContext;

            // ActivatorUtilities builds THandler without it being registered; its constructor
            // parameters are resolved from the scope.
            var handler = ActivatorUtilities.CreateInstance<THandler>(scope.ServiceProvider);
            // A context without a token source runs its handler with a token that is never
            // cancelled.
            var cancellationToken = deviceContext.CancellationTokenSource?.Token ?? CancellationToken.None;
            var stateManager = scope.ServiceProvider.GetRequiredService<IDeviceStateManager>();
            LogDebug(deviceContext.Device, "[DIAG] HandleStateAsync EXECUTING: {Handler} (thread={ThreadId})", handlerName, Environment.CurrentManagedThreadId);
            // An exception from the handler leaves the entry action and so surfaces from the
            // FireAsync call that caused the transition.
            await handler.HandleAsync(deviceContext, stateManager, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any failure inside the try, including scope or service resolution, releases the
            // claim captured before the handler ran; the bare throw keeps the original stack
            // trace.
            ReleaseClaimOnFailedDispatch(deviceContext, claimOnEntry, handlerName, ex);
            throw;
        }

        // Timing is logged only on success; a failing handler leaves through the rethrow above.
        sw.Stop();
        LogDebug(deviceContext.Device, "[DIAG] HandleStateAsync EXIT: {Handler} completed in {ElapsedMs}ms (thread={ThreadId}), scope about to dispose", handlerName, sw.ElapsedMilliseconds, Environment.CurrentManagedThreadId);
    }

    /// <summary>
    /// A handler that fails before reaching a terminal state may leave the backup completion
    /// source unresolved. Release the claim taken on entry so the device is not left wedged;
    /// nothing is released if the claim was already taken or resolved elsewhere.
    /// </summary>
    private void ReleaseClaimOnFailedDispatch(
        DeviceContext deviceContext,
        TaskCompletionSource<Core.Models.BackupResult>? claimOnEntry,
        string handlerName,
        Exception error)
    {
        try
        {
            // The wrapped exception keeps the handler's error as its InnerException; Abandon
            // returns whether it released the claim.
            var released = BackupSlotClaim.Abandon(
                deviceContext,
                claimOnEntry,
                new InvalidOperationException(
                    $"Backup abandoned: state handler {handlerName} failed without reaching a " +
                    $"terminal state.",
                    error));

            // Nothing is logged when Abandon released nothing.
            if (released)
            {
                LogWarning(deviceContext.Device,
                    "[CLAIM] {Handler} failed without a terminal transition — backup claim released so " +
                    "the device is not wedged. Cause: {Error}",
                    handlerName, error.Message);
            }
        }
        catch (Exception cleanupEx)
        {
            // Cleanup errors are logged and swallowed so the caller's rethrow still surfaces the
            // handler's own exception rather than this one.
            LogException(cleanupEx, deviceContext.Device,
                $"Failed to release backup claim after {handlerName} died");
        }
    }
}
