using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces.Orchestration;

namespace WeltaVio.Service.Orchestration;

/// <summary>
/// maps an <see cref="IdleRecoveryOutcome"/> + the device's observed state to the
/// refusal (code, message) carried on BACKUP_REFUSED. Pure; no device monitoring, no I/O.
/// </summary>
internal static class BackupRefusalReason
{
    internal static (string Code, string Message) Describe(IdleRecoveryOutcome outcome, DeviceState observedState)
    {
        // Backup-side admission taxonomy:
        //   StillRecovering                → DEVICE_RECOVERING
        //   post-backup extraction window  → DEVICE_EXTRACTION_IN_PROGRESS
        //   other mid-cycle backup refusal → BACKUP_ALREADY_IN_PROGRESS
        //
        // The observed state disambiguates: if the device is in extraction-window
        // states when refused, name the extraction-window reason; otherwise it's
        // contention with another backup.
        if (outcome == IdleRecoveryOutcome.StillRecovering)
        {
            return ("DEVICE_RECOVERING",
                "Device is still recovering from a previous backup failure. Please retry in a moment.");
        }
        if (IsExtracting(observedState))
        {
            return ("DEVICE_EXTRACTION_IN_PROGRESS",
                "Still processing the previous backup. Your messages are being indexed — " +
                "this finishes on its own, then you can back up again.");
        }
        return ("BACKUP_ALREADY_IN_PROGRESS",
            $"Backup already in progress for this device (currently {observedState}).");
    }

    /// <summary>
    /// True when the observed state lies in the post-backup extraction window.
    /// </summary>
    internal static bool IsExtracting(DeviceState state)
        => state is >= DeviceState.Pairing and <= DeviceState.Transferring;
}
