using WeltaVio.Core.IPC;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Interfaces.Orchestration;

/// <summary>
/// Describes the outcome of the intermediate-state recovery flow. Callers can
/// short-circuit when recovery did not succeed.
/// </summary>
public readonly record struct IdleRecoveryResult(
    IdleRecoveryOutcome Outcome,
    DeviceState ObservedState)
{
    /// <summary>
    /// True when recovery declared readiness or left the device in a state that
    /// the caller can proceed to reason about normally.
    /// </summary>
    public bool CanProceed =>
        Outcome is IdleRecoveryOutcome.DeviceReady
            or IdleRecoveryOutcome.DeviceNotPresentYet;
}
