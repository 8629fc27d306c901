/*
 * Fills in size statistics for backup history entries stored with a zero actual size by measuring
 * the device's backup folder on disk. Backfill walks the device folders under the backup root. For
 * each device, BackfillDevice loads its recent entries from the repository, measures the eligible
 * ones through TryApplyDirSize and writes only the changed entries back in one update call.
 * Failures are contained at each level: a bad entry or device is logged and skipped, while
 * cancellation ends the whole run.
 */
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Service.Interfaces;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;

namespace WeltaVio.Service.Orchestration;

/// <summary>
/// One-time startup task that backfills BackupHistoryEntry records that have zero size stats
/// by calculating actual sizes from the backup folder on disk.
/// </summary>
[SuppressMessage("Major Code Smell", "S1192:String literals should not be duplicated", Justification = "<Pending>")]
public sealed class BackupHistoryBackfiller : ComponentBase
{
    /// <summary>
    /// Only this many of a device's entries are fetched, so older entries beyond the cap are never
    /// backfilled.
    /// </summary>
    private const int MaxHistoryEntriesPerDevice = 100;
    private const string HistoryFileName = "backup-history.json";

    private readonly IBackupHistoryRepository _repository;
    private readonly IDevicePathResolver _devicePathResolver;

    public BackupHistoryBackfiller(
        IBackupHistoryRepository repository,
        IDevicePathResolver devicePathResolver,
        ILogger<BackupHistoryBackfiller> logger)
        : base(logger, "Backup History Backfill")
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _devicePathResolver = devicePathResolver ?? throw new ArgumentNullException(nameof(devicePathResolver));
    }

    public void Backfill(CancellationToken cancellationToken)
    {
        try
        {
            var totalUpdated = 0;

            foreach (var udid in GetKnownUdids())
            {
                // Checked between devices. A cancellation raised inside a device's repository call
                // is caught by BackfillDevice as an ordinary failure, so this check is what ends
                // the run.
                cancellationToken.ThrowIfCancellationRequested();
                totalUpdated += BackfillDevice(udid, cancellationToken);
            }

            if (totalUpdated > 0)
                LogInfo("Backfill complete: updated {Count} history entries with missing size stats", totalUpdated);
            else
                LogDebug("Backfill complete: no entries required updating");
        }
        catch (OperationCanceledException)
        {
            LogInfo("Backup history backfill cancelled");
            // Rethrown so the caller sees the cancellation; other errors are only logged because
            // the backfill is non-critical.
            throw;
        }
        catch (Exception ex)
        {
            LogException(ex, "Backup history backfill failed (non-critical)");
        }
    }

    private int BackfillDevice(string udid, CancellationToken cancellationToken)
    {
        try
        {
            var entries = _repository.GetByUdidAsync(udid, MaxHistoryEntriesPerDevice, cancellationToken).GetAwaiter().GetResult();
            var updated = new List<BackupHistoryEntry>();

            foreach (var entry in entries)
            {
                // A nonzero size means the entry already has stats, and an entry without a backup
                // path cannot be located, so both are left alone.
                if (entry.ActualSizeBytes != 0 || string.IsNullOrEmpty(entry.BackupPath))
                    continue;

                // The device's files sit in a subfolder named by its udid under the entry's own
                // backup path, which need not match the current backup root.
                var deviceBackupPath = Path.Combine(entry.BackupPath, udid);
                if (!Directory.Exists(deviceBackupPath))
                {
                    LogWarning("Backfill: backup directory missing for {Udid} at {Path} — skipping", udid, deviceBackupPath);
                    continue;
                }

                if (TryApplyDirSize(udid, entry, deviceBackupPath))
                    updated.Add(entry);
            }

            // Unchanged entries are not written, so a device with nothing to fix makes no update
            // call.
            if (updated.Count > 0)
                _repository.UpdateEntriesAsync(udid, updated, cancellationToken).GetAwaiter().GetResult();

            return updated.Count;
        }
        catch (Exception ex)
        {
            LogException(ex, "Backfill: failed to process history for device {Udid}", udid);
            return 0;
        }
    }

    private bool TryApplyDirSize(string udid, BackupHistoryEntry entry, string deviceBackupPath)
    {
        try
        {
            // Sums every file in the tree except the history file itself, matched by name
            // case-insensitively. For example, files of 400 and 100 bytes plus backup-history.json
            // give 500.
            var totalBytes = new DirectoryInfo(deviceBackupPath)
                .EnumerateFiles("*", SearchOption.AllDirectories)
                .Where(f => !f.Name.Equals(HistoryFileName, StringComparison.OrdinalIgnoreCase))
                .Sum(f => f.Length);

            entry.ActualSizeBytes      = totalBytes;
            entry.UnoptimizedSizeBytes = totalBytes;
            entry.HighWaterMarkBytes   = totalBytes;
            // The resting footprint is set only when an extraction database size is known: 500
            // bytes on disk and a 200-byte database give 700. Otherwise the stored value is kept.
            if (entry.ExtractionDbSizeBytes > 0)
                entry.RestingFootprintBytes = totalBytes + entry.ExtractionDbSizeBytes;

            return true;
        }
        catch (Exception ex)
        {
            // An unreadable folder leaves the entry at zero, so it is tried again on the next run.
            LogException(ex, "Backfill: failed to compute size for {Udid} at {Path}", udid, deviceBackupPath);
            return false;
        }
    }

    private List<string> GetKnownUdids()
    {
        var udids = new List<string>();
        var backupRoot = _devicePathResolver.GetBackupRootPath();
        // A missing root yields an empty list, and the backfill does nothing.
        if (!Directory.Exists(backupRoot)) return udids;
        foreach (var dir in Directory.GetDirectories(backupRoot))
        {
            var udid = Path.GetFileName(dir);
            if (!string.IsNullOrEmpty(udid)) udids.Add(udid);
        }
        return udids;
    }
}
