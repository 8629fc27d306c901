using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Components;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Sweeps a backup to optimize storage; progress and the disk-usage tracker are optional, and the
/// summary reports what the sweep did.
/// </summary>
public interface IStorageOptimizationSweeper
{
    /// <summary>
    /// Runs the storage optimization sweep over a backup.
    /// </summary>
    Task<StorageOptimizationSummary> SweepAsync(
        string backupPath,
        Device device,
        IProgress<BackupProgress>? progress,
        CancellationToken cancellationToken,
        BackupDiskUsageTracker? diskUsageTracker = null);
}
