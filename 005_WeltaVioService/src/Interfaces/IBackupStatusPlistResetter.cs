using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Orchestration.StateHandlers;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Removes idevicebackup2's Status.plist on the backup resume paths.
/// </summary>
public interface IBackupStatusPlistResetter
{
    /// <summary>
    /// Delete Status.plist for the resume stage.
    /// </summary>
    StatusPlistResetOutcome ResetForResume(string backupRootPath, Device device);
}
