using System.ComponentModel.DataAnnotations;

namespace WeltaVio.Devices.Contracts.Enums;

/// <summary>
/// Failed is declared first and is therefore 0, the default value. An uninitialised outcome reads
/// as a failed repair, never as a recovery. Reordering members changes numeric meanings.
/// </summary>
public enum RepairOutcome
{
    /// <summary>
    /// The probe couldn't reach usbmuxd even after the repair
    /// attempt. Often involves the Apple Mobile Device Service
    /// being stopped on clean Windows installs without iTunes
    /// or the system service having been disabled. UI surfaces
    /// the iTunes-install banner so the user can install the
    /// thing that actually owns the service.
    /// </summary>
    Failed,

    /// <summary>
    /// Repair was the catalyst — an immediate probe after the
    /// repair fired succeeded. This is the optimistic "now it
    /// works" outcome. Typically corresponds to a fresh Apple
    /// Mobile Device Service start on Windows or (on macOS) a
    /// usbmuxd reload that revived the wedged listener.
    /// </summary>
    Recovered,

    /// <summary>
    /// `usbmuxd` stayed wedged even after the repair fired —
    /// the repair tool failed OR ran but the stack is already
    /// in a bad state from another angle.
    /// </summary>
    StackWedged,
    NoElevationAvailable,
    RepairedRequiresReboot,
    CompletedButServicesStillWedged = StackWedged
}
