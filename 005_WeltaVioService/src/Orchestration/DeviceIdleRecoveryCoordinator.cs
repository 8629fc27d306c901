using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Abstractions;
using WeltaVio.Service.Interfaces.Orchestration;
using WeltaVio.Service.Orchestration.StateHandlers;

namespace WeltaVio.Service.Orchestration;

/// <summary>
/// Normalizes a device to Idle before a backup is permitted. An operation may only begin
/// from Idle, but a device left in Error by a previous failed attempt can be repaired:
/// ReturnToIdle is fired and the coordinator waits for the state machine to reach Idle.
/// </summary>
public sealed class DeviceIdleRecoveryCoordinator
    : ComponentBase, IDeviceIdleRecoveryCoordinator
{
    /// <summary>
    /// How long a backup waits for a recovery it has triggered to complete: the state
    /// handler's ErrorDisplayDelay plus a two-second margin.
    /// </summary>
    public static readonly TimeSpan RecoveryBudget =
        FailedAttemptHistoryRecorder.ErrorDisplayDelay + TimeSpan.FromSeconds(2);

    /// <summary>How often the observed FSM state is re-read while waiting.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);

    private readonly IDeviceStateManager _stateManager;
    private readonly ITimeProvider _timeProvider;

    /// <summary>Constructs recovery coordinator.</summary>
    public DeviceIdleRecoveryCoordinator(
        IDeviceStateManager stateManager,
        ITimeProvider timeProvider,
        ILogger<DeviceIdleRecoveryCoordinator> logger)
        : base(logger, "Idle Recovery")
    {
        _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <inheritdoc />
    public async Task<IdleRecoveryResult> EnsureIdleAsync(Device device, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(device);

        var state = await ReadStateAsync(device).ConfigureAwait(false);

        if (state == DeviceState.Idle)
            return new IdleRecoveryResult(IdleRecoveryOutcome.AlreadyIdle, state);

        if (state != DeviceState.Error)
        {
            // Any other state means the device is busy; no recovery is attempted.
            LogDebug(device, "Device is genuinely busy in {State}; no idle recovery attempted", state);
            return new IdleRecoveryResult(IdleRecoveryOutcome.Busy, state);
        }

        var result = await RecoverFromErrorAsync(device, cancellationToken).ConfigureAwait(false);

        return result;
    }

    private async Task<IdleRecoveryResult> RecoverFromErrorAsync(Device device, CancellationToken cancellationToken)
    {
        LogInfo(device, "Device is in Error; firing ReturnToIdle and waiting up to {Budget} for it to apply",
            RecoveryBudget);

        // The trigger's result is not trusted. The transition may be queued behind an entry
        // action, so success is decided by polling the observed state.
        await TryFireReturnToIdleAsync(device, cancellationToken).ConfigureAwait(false);

        var waited = TimeSpan.Zero;
        var state = await ReadStateAsync(device).ConfigureAwait(false);

        // Waiting is counted in whole poll intervals rather than measured on a clock, so the real
        // time spent can exceed RecoveryBudget by the cost of each read. If the budget were, say,
        // 5 s, the loop would run at most 25 polls.
        while (state != DeviceState.Idle && waited < RecoveryBudget)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // This goes through ITimeProvider, so tests can step the delay forward without waiting
            // in real time.
            await _timeProvider.DelayAsync(PollInterval, cancellationToken).ConfigureAwait(false);
            waited += PollInterval;
            state = await ReadStateAsync(device).ConfigureAwait(false);
        }

        if (state == DeviceState.Idle)
        {
            LogInfo(device, "Device recovered to Idle after {Waited} — proceeding", waited);
            return new IdleRecoveryResult(IdleRecoveryOutcome.Recovered, state);
        }

        LogWarning(device, "Device still in {State} after waiting {Waited} for error recovery", state, waited);
        // StillRecovering means recovery was started but had not finished when the budget ran out.
        // It does not mean recovery failed.
        return new IdleRecoveryResult(IdleRecoveryOutcome.StillRecovering, state);
    }

    private async Task TryFireReturnToIdleAsync(Device device, CancellationToken cancellationToken)
    {
        try
        {
            await _stateManager.FireTriggerAsync(device, DeviceTrigger.ReturnToIdle, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            // Not permitted from the current state; the caller's wait relies on the observed state.
            LogDebug(device, "ReturnToIdle was not accepted ({Reason}); relying on observed state instead",
                ex.Message);
        }
    }

    private async Task<DeviceState> ReadStateAsync(Device device)
    {
        var status = await _stateManager.GetDeviceStatus(device).ConfigureAwait(false);
        return status.State;
    }
}
