using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Components;

namespace WeltaVio.Service.Orchestration;

/// <summary>Parameters for a single backup attempt through the internal service pipeline.</summary>
public sealed record BackupAttemptContext
{
    /// <summary>
    /// Device, BackupPath and Options must be set at construction; the other members default to
    /// null or 1.
    /// </summary>
    public required Device Device { get; init; }

    public required string BackupPath { get; init; }

    public required BackupOptions Options { get; init; }

    public IProgress<BackupProgress>? Progress { get; init; }

    /// <summary>
    /// Each callback is optional; null means that stage needs no notification.
    /// </summary>
    public Func<Task>? OnPasscodeRequired { get; init; }

    public Func<Task>? OnPasscodeAccepted { get; init; }

    public Func<Task>? OnBackupProgressing { get; init; }

    public Func<Task>? OnBackupFinalizing { get; init; }

    /// <summary>
    /// Signals the start of the snapshot move tail, separate from finalizing.
    /// </summary>
    public Func<Task>? OnSnapshotMovingTailStarted { get; init; }

    /// <summary>Optional tracker for the shared disk total and remaining free bytes.</summary>
    public BackupDiskUsageTracker? DiskUsageTracker { get; init; }

    /// <summary>1 for an initial sync, 2+ for later passes.</summary>
    public int AttemptNumber { get; init; } = 1;

    /// <summary>Wall-clock time when this sync attempt's activity began.</summary>
    public DateTime? RunStartedUtc { get; init; }

    /// <summary>Internal run state.</summary>
    internal BackupRunState? Run { get; init; }
}
