using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Service.Components;

/// <summary>
/// Tracks the size of the backup tree: a baseline scan, receive deltas, sweep deltas and the extraction-DB size.
/// Exposes the current footprint (<see cref="CurrentBytes"/>) and a monotonic high-water mark (<see cref="PeakBytes"/>).
/// </summary>
/// <remarks>
/// Tracker hooks are best-effort: any exception inside a tracker method is swallowed inside that method and
/// logged at Debug, so a tracker failure never aborts a backup. Cancellation of <see cref="InitializeBaselineAsync"/>
/// is propagated so a cancelled backup stops scanning; any other baseline failure leaves the counters at 0.
/// </remarks>
public sealed class BackupDiskUsageTracker
{
    private readonly string _backupPath;
    private readonly ILogger _logger;

    private long _backupBytes;
    private long _dbBytes;
    private long _peakBytes;

    public BackupDiskUsageTracker(string backupPath, ILogger logger)
    {
        _backupPath = backupPath ?? throw new ArgumentNullException(nameof(backupPath));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Walks <c>_backupPath</c> on a thread-pool thread via <c>Task.Run</c> and seeds both the live counter and
    /// the peak counter.
    /// </summary>
    public async Task InitializeBaselineAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var baseline = await Task.Run(() =>
            {
                if (!Directory.Exists(_backupPath))
                {
                    return 0L;
                }
                return new DirectoryInfo(_backupPath)
                    .EnumerateFiles("*", SearchOption.AllDirectories)
                    .Sum(f =>
                    {
                        // Checked once per file, so a cancelled backup stops mid-walk and the
                        // OperationCanceledException is rethrown below rather than logged as a
                        // scan failure.
                        cancellationToken.ThrowIfCancellationRequested();
                        // A file deleted or locked between enumeration and the length read counts
                        // as 0 instead of failing the whole scan.
                        try { return f.Length; }
                        catch { return 0L; }
                    });
            }, cancellationToken).ConfigureAwait(false);

            // Both counters restart at the scanned size, so a second baseline call discards
            // earlier deltas and lowers the peak to the new baseline.
            Interlocked.Exchange(ref _backupBytes, baseline);
            Interlocked.Exchange(ref _peakBytes, baseline);

            _logger.LogInformation(
                "BackupDiskUsageTracker baseline: {BaselineBytes} bytes ({BaselineMB:F1} MB)",
                baseline,
                baseline / (1024.0 * 1024.0));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Baseline scan failures must not strand the backup run — start at 0 and continue.
            _logger.LogWarning(ex, "BackupDiskUsageTracker baseline scan failed — starting from 0 (peak may under-report pre-existing files)");
        }
    }

    /// <summary>
    /// Adds the on-disk size of a received file that is kept, and updates the peak.
    /// </summary>
    public void OnFileReceivedFull(long fileSize)
    {
        try
        {
            Interlocked.Add(ref _backupBytes, fileSize);
            UpdatePeak();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "BackupDiskUsageTracker.OnFileReceivedFull failed — delta skipped");
        }
    }

    /// <summary>
    /// No-op: the bytes of a stubbed received file are not counted.
    /// </summary>
    public void OnFileReceivedStubbed()
    {
    }

    /// <summary>
    /// Mid-flight sweep delta: subtracts the reclaimed on-disk size. Non-positive sizes are ignored.
    /// </summary>
    public void OnSweepFileStubbed(long reclaimedOnDiskSize)
    {
        try
        {
            if (reclaimedOnDiskSize <= 0)
            {
                return;
            }
            // Unlike the DB sample, this can drive the backup counter below the baseline if sweeps
            // reclaim more than was counted.
            Interlocked.Add(ref _backupBytes, -reclaimedOnDiskSize);
            // No UpdatePeak() — decrements never raise the high-water mark, by definition.
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "BackupDiskUsageTracker.OnSweepFileStubbed failed — delta skipped");
        }
    }

    /// <summary>
    /// Records the current extraction-DB size (last write wins) and updates the peak. Negative sizes are ignored.
    /// </summary>
    public void SampleExtractionDbSize(long currentDbBytes)
    {
        try
        {
            if (currentDbBytes < 0)
            {
                return;
            }
            // Exchange, not Add: each sample replaces the previous DB size, so repeated samples of
            // a 40 MB database contribute 40 MB, not 80.
            Interlocked.Exchange(ref _dbBytes, currentDbBytes);
            UpdatePeak();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "BackupDiskUsageTracker.SampleExtractionDbSize failed — sample skipped");
        }
    }

    /// <summary>
    /// Convenience overload that computes the DB-plus-WAL byte count from a path and forwards to
    /// <see cref="SampleExtractionDbSize(long)"/>. Safe to call when either file is absent.
    /// </summary>
    public void SampleExtractionDbSizeFromPath(string dbPath)
    {
        // Null or empty path leaves the last DB sample unchanged rather than sampling 0.
        if (string.IsNullOrEmpty(dbPath))
        {
            return;
        }
        try
        {
            // Only the main file and its -wal sibling are summed; e.g. a 10 MB database with a 3
            // MB WAL samples as 13 MB.
            long total = 0;
            var db = new FileInfo(dbPath);
            if (db.Exists)
            {
                total += db.Length;
            }
            var wal = new FileInfo(dbPath + "-wal");
            if (wal.Exists)
            {
                total += wal.Length;
            }
            SampleExtractionDbSize(total);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "BackupDiskUsageTracker.SampleExtractionDbSizeFromPath failed — sample skipped");
        }
    }

    /// <summary>Current tracked footprint — baseline plus receive deltas minus sweep deltas plus DB contribution.</summary>
    public long CurrentBytes => Volatile.Read(ref _backupBytes) + Volatile.Read(ref _dbBytes);

    /// <summary>Monotonic high-water mark of <see cref="CurrentBytes"/>.</summary>
    public long PeakBytes => Volatile.Read(ref _peakBytes);

    private void UpdatePeak()
    {
        // CAS loop so concurrent updaters never regress the peak.
        long observed;
        long currentPeak;
        do
        {
            currentPeak = Volatile.Read(ref _peakBytes);
            // Reads both counters separately, so the observed sum can mix values from concurrent
            // updates; the loop only guarantees the peak never moves down.
            observed = CurrentBytes;
            if (observed <= currentPeak)
            {
                return;
            }
        }
        while (Interlocked.CompareExchange(ref _peakBytes, observed, currentPeak) != currentPeak);
    }
}
