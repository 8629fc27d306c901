using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using System.Threading;

namespace WeltaVio.Service.Components;

/// <summary>
/// Immutable context for storage optimization operations.
/// Contains all state needed to perform complete sweep across all domains.
/// </summary>
internal sealed record StorageOptimizationContext(
    string BackupPath,
    Device Device,
    string ManifestPath,
    IProgress<BackupProgress>? Progress,
    BackupDiskUsageTracker? DiskUsageTracker,
    CancellationToken CancellationToken
);
