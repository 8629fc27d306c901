using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Interfaces.Orchestration;

public enum IdleRecoveryOutcome
{
    AlreadyIdle = 0,   // nothing to do — already in a safe state
    Recovered = 1,     // full cancel chain completed; machine reset to Idle
    /// <summary>
    /// Callers should treat this as not-yet-idle and retry rather than start new work.
    /// </summary>
    StillRecovering = 2, // cancel still in flight; caller should not advance yet
    /// <summary>
    /// The device is held by another session and recovery could not clear it.
    /// Returning this instead of throwing lets callers leave the device in a safe
    /// state rather than treating the conflict as a hard backup failure.
    /// </summary>
    Busy = 3,

    // Names IdleRecoveryResult.CanProceed reads: Idle after recovery, Idle without a machine yet
    DeviceReady = Recovered, DeviceNotPresentYet = AlreadyIdle,
}

public interface IDeviceIdleRecoveryCoordinator
{
    /// <summary>
    /// The outcome distinguishes an idle device from one still cancelling or held elsewhere.
    /// </summary>
    Task<IdleRecoveryResult> EnsureIdleAsync(Device device, CancellationToken cancellationToken);
}
