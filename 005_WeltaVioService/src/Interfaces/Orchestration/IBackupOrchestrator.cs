/*
 * Declares how callers start and cancel a backup for a device, and a hook for reacting to a
 * device's new state.
 */
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Backup;

namespace WeltaVio.Service.Interfaces.Orchestration;

public interface IBackupOrchestrator
{
    /// <summary>
    /// The trigger defaults to Explicit when the caller omits it.
    /// </summary>
    Task<BackupResult> StartBackupAsync(Device device, BackupOptions options, CancellationToken cancellationToken, BackupTrigger trigger = BackupTrigger.Explicit);
    Task CancelBackupAsync(Device device, CancellationToken cancellationToken);
    void CompleteBackupTaskIfNeeded(Device device, DeviceState newState, object context);
}
