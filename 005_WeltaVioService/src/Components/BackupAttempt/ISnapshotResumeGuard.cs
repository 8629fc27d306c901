/*
 * Declares the checks a backup attempt can make around resuming: disk-space validation and the
 * snapshot gate take the backup path and device, and the caller supplies the refusal logger.
 */
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// Snapshot integrity gate + disk-space headroom check + IOException classification.
/// </summary>
internal interface ISnapshotResumeGuard
{
    void ValidateDiskSpace(string backupPath, Device device);

    void GateResumeOnSnapshotIntegrity(string backupPath, Device device, Action<string> logRefusal);

    bool IsDiskFull(IOException ex);

    void FireDiskSpaceEvaluation(string backupPath);

    string? TryGetFreeSpaceMessage(string backupPath);
}
