using Microsoft.Data.Sqlite;
using Netimobiledevice.Backup;
using Netimobiledevice.Plist;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;
using System.IO;

namespace WeltaVio.Service.Components;

/// <summary>
/// Runs the storage optimization sweep over a device backup's Manifest.db and
/// returns a summary with the per-domain breakdown of what the sweep found.
/// The sweep is skipped while a backup session is still writing the backup.
/// </summary>
public class StorageOptimizationSweeper : ComponentBase, IStorageOptimizationSweeper
{
    private readonly StorageOptimizationGate _gate;
    private readonly StorageOptimizationSweepRunner _runner;

    /// <summary>
    /// Initializes a new instance of the <see cref="StorageOptimizationSweeper"/> class.
    /// </summary>
    /// <param name="rulesEngine">The backup rules engine passed on to the sweep runner.</param>
    /// <param name="logger">Logger instance for diagnostic output.</param>
    public StorageOptimizationSweeper(
        BackupRulesEngine rulesEngine,
        ILogger<StorageOptimizationSweeper> logger) : base(logger, "Storage Sweeper")
    {
        ArgumentNullException.ThrowIfNull(rulesEngine);

        _gate = new StorageOptimizationGate();

        _runner = new StorageOptimizationSweepRunner(rulesEngine, logger);
    }

    /// <summary>
    /// Sweeps the backup described by its Manifest.db.
    /// </summary>
    /// <param name="backupPath">Path to the device backup directory.</param>
    /// <param name="device">Handheld device being backed up.</param>
    /// <param name="progress">Progress reporter for storage optimization sweep operations.</param>
    /// <param name="cancellationToken">Cancellation token for the operation.</param>
    /// <param name="diskUsageTracker">Disk usage tracker for the current backup session.</param>
    /// <returns>Storage optimization summary with per-domain breakdown, or null if a backup is in flight, the manifest is missing or the sweep fails.</returns>
    public async Task<StorageOptimizationSummary?> SweepAsync(string backupPath, Device device, IProgress<BackupProgress>? progress, CancellationToken cancellationToken, BackupDiskUsageTracker? diskUsageTracker = null)
    {
        // Whitespace-only paths are rejected as well, since they would be combined into
        // meaningless manifest and Status.plist paths.
        if (string.IsNullOrWhiteSpace(backupPath))
        {
            throw new ArgumentException("Backup path cannot be null or empty", nameof(backupPath));
        }

        ArgumentNullException.ThrowIfNull(device);

        // Interlock: the sweep must not walk a Manifest.db that a
        // running backup session is still writing. Status.plist's SnapshotState
        // reads "Finished" only once the session is done. Fail-safe: if the plist
        // exists but cannot be read, assume in-flight and skip.
        if (IsBackupInFlight(backupPath, device))
        {
            LogWarning(device, "Storage sweep skipped: an active backup is still in flight for this device (Status.plist not Finished) in {BackupPath}", backupPath);
            return null;
        }

        // Full device backups store Manifest.db in Snapshot/ subdirectory
        var snapshotManifestPath = Path.Combine(backupPath, "Snapshot", "Manifest.db");
        // The Snapshot/ copy wins when both exist; otherwise the root path is used even if it is
        // absent, and the gate below then rejects it.
        var manifestPath = File.Exists(snapshotManifestPath) ? snapshotManifestPath : Path.Combine(backupPath, "Manifest.db");

        // Create context
        var context = new StorageOptimizationContext(
            backupPath, device, manifestPath, progress, diskUsageTracker, cancellationToken);

        // The skip reason text also mentions an in-flight session, but that case has already
        // returned above; reaching here means only that the manifest file is missing.
        if (!_gate.ShouldSweep(context))
        {
            LogError(device, "Storage optimization SKIPPED for this backup — reason: {SkipReason} (BackupPath={BackupPath})", "Manifest.db not found or a backup session is still writing", backupPath);
            return null;
        }

        LogInfo(device, "Starting storage optimization sweep from {ManifestPath}", manifestPath);

        try
        {
            // Exceptions from the runner are sorted below: cancellation propagates, while SQLite
            // and other errors become null.
            var sweepResult = await _runner.RunAsync(context, cancellationToken);

            // The sweep tallies DISCOVERED savings, so its figures go into the
            // Sweep* fields; the applied totals start at zero here.
            var summary = new StorageOptimizationSummary(
                MidBackupBytesSaved: 0,
                MidBackupFilesStubbed: 0,
                SweepBytesSaved: sweepResult.SweepBytesSaved,
                SweepFilesStubbed: sweepResult.SweepFilesStubbed,
                UnoptimizedSizeBytes: sweepResult.UnoptimizedBytes,
                ActualSizeBytes: sweepResult.ActualBytes,
                DomainBreakdown: sweepResult.DomainBreakdown
            );

            // BytesSaved is always zero at this point, so the logged byte figure is the applied
            // total and not the discovered SweepBytesSaved. MB values divide by 1024², e.g.
            // 5,242,880 bytes logs as 5.0 MB.
            LogInfo(device, "Storage sweep complete: {FilesStubbed} files stubbed, {BytesSaved} bytes saved ({UnoptimizedMB:F1} MB → {ActualMB:F1} MB)",
                sweepResult.SweepFilesStubbed, summary.BytesSaved,
                sweepResult.UnoptimizedBytes / 1024.0 / 1024.0,
                sweepResult.ActualBytes / 1024.0 / 1024.0);

            return summary;
        }
        catch (OperationCanceledException)
        {
            LogInfo(device, "Storage optimization sweep cancelled");
            // Rethrown rather than mapped to null, so a caller can tell cancellation apart from a
            // failed or skipped sweep.
            throw;
        }
        catch (SqliteException ex)
        {
            LogException(ex, device, "SQLite error reading Manifest.db — returning null (sweep failed catastrophically)");
            return null;
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Unexpected error during storage sweep — returning null");
            return null;
        }
    }

    /// <summary>
    /// True while a MobileBackup2 session is writing this backup: the session is
    /// finished only when <c>Status.plist</c>'s <c>SnapshotState</c> is
    /// "Finished" (<see cref="SnapshotState.Finished"/>). A plist that exists
    /// but cannot be read is treated as in-flight.
    /// </summary>
    private bool IsBackupInFlight(string backupPath, Device device)
    {
        var statusPlistPath = Path.Combine(backupPath, "Status.plist");
        // With no Status.plist at all the backup counts as finished, so the sweep proceeds.
        if (!File.Exists(statusPlistPath))
        {
            return false;
        }

        try
        {
            var bytes = File.ReadAllBytes(statusPlistPath);
            var status = PropertyList.LoadFromByteArray(bytes).AsDictionaryNode();
            // A missing key, a non-string node or any other state value all fall through to
            // in-flight; the comparison ignores case.
            if (status.TryGetValue("SnapshotState", out var stateNode)
                && stateNode is StringNode stateString
                && string.Equals(stateString.Value, SnapshotState.Finished.ToString(),
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Anything short of an explicit Finished state keeps the sweep from running.
            return true;
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to read Status.plist during sweep interlock — treating device as backup-in-flight (fail-safe)");
            return true;
        }
    }
}
