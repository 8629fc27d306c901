using WeltaVio.Core.Models;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// Per-transport transient-drop attempt budgets.
/// </summary>
internal interface ITransientTransportResumePolicy
{
    /// <summary>
    /// Attempts allowed without progress before giving up. This is read from the backup
    /// configuration.
    /// </summary>
    int NoProgressBudget(BackupConfiguration backup);
    /// <summary>
    /// Absolute attempt ceiling, whether or not progress is made.
    /// </summary>
    int HardCap(BackupConfiguration backup);
}
