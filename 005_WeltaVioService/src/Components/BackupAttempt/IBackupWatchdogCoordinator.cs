using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// Stall-heartbeat coordination seam for a backup exchange.
/// </summary>
internal interface IBackupWatchdogCoordinator
{
    /// <summary>
    /// Starts the stall heartbeat for the backup session.
    /// </summary>
    void StartStallHeartbeat(Device device, string backupPath, BackupAttemptState state, CancellationTokenSource heartbeatCts);

    /// <summary>
    /// Stops and drains the stall watchdogs at the end of the session.
    /// </summary>
    Task DrainStallWatchdogsAsync(Device device, BackupAttemptState state, CancellationTokenSource heartbeatCts);
}
