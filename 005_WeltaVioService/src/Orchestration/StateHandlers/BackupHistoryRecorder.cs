/*
 * Turns a finished backup run into a backup-history entry and then updates the device's
 * last-backup time in the registry. The size comes from Manifest.db: each file row's binary plist
 * blob is parsed for its Size, and the sizes are summed overall and per domain. When that total is
 * zero, the recorder sums file lengths on disk instead. Every failure is logged and swallowed, so
 * recording never throws to its caller, and a failed registry update leaves the history entry in
 * place.
 */
using Claunia.PropertyList;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Components;
using WeltaVio.Service.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// Handles writing completed backup results into the IBackupHistoryManager.
/// Extracted from BackupCompleteStateHandler so SRP is maintained: the handler
/// orchestrates cleanup and analysis; this component owns history persistence.
/// </summary>
public sealed class BackupHistoryRecorder
{
    private readonly IBackupHistoryManager _historyManager;
    private readonly IDeviceRegistry _deviceRegistry;
    private readonly LoggingHelper _log;

    public BackupHistoryRecorder(
        IBackupHistoryManager historyManager,
        IDeviceRegistry deviceRegistry,
        ILogger<BackupHistoryRecorder> logger)
    {
        _historyManager = historyManager ?? throw new ArgumentNullException(nameof(historyManager));
        _deviceRegistry = deviceRegistry ?? throw new ArgumentNullException(nameof(deviceRegistry));
        ArgumentNullException.ThrowIfNull(logger);
        _log = new LoggingHelper(logger, "HistoryRecorder");
    }

    /// <summary>
    /// The cancellation token is accepted but not passed on, so recording cannot be cancelled once
    /// it has started.
    /// </summary>
    public Task RecordAsync(Device device, DeviceContext context, CancellationToken cancellationToken)
        => AddToHistoryAsync(device, context);

    private async Task AddToHistoryAsync(Device device, DeviceContext context)
    {
        try
        {
            _log.LogInfo(device, "Adding backup to history");

            var backupResult = context.BackupResult;
            // With no result in the context, nothing is recorded and the registry's last-backup
            // time is left unchanged.
            if (backupResult is null)
            {
                _log.LogWarning(device, "Backup result not found in context");
                return;
            }

            // The end time is taken at recording time and the start is derived from it: with a
            // Duration of 10 minutes and an end of 12:10, StartTime becomes 12:00.
            var endTime = DateTime.UtcNow;

            // Read total size and domain breakdown from Manifest.db (falls back to a directory walk)
            var (manifestTotalBytes, domainBreakdown) = ReadManifestData(backupResult.BackupPath, device);

            // Prefer the Manifest.db total over the directory walk.
            long backupSize = manifestTotalBytes > 0 ? manifestTotalBytes : CalculateBackupSize(backupResult.BackupPath, device);

            // Both UnoptimizedSizeBytes and ActualSizeBytes receive the same size. ErrorMessage is
            // set only for failed runs, and the high-water mark is 0 when no disk-usage tracker is
            // attached.
            _historyManager.AddEntry(new BackupHistoryEntry
            {
                Device = device,
                Medium = device.Transport,
                StartTime = endTime - backupResult.Duration,
                EndTime = endTime,
                Success = backupResult.Success,
                Type = Service.Components.BackupStatusPlist.TypeOf(backupResult.BackupPath, device.Udid, context.Options),
                BackupSizeBytes = backupSize,
                FilesBackedUp = backupResult.FilesBackedUp,
                ErrorMessage = backupResult.Success ? null : backupResult.Message,
                BackupPath = backupResult.BackupPath,
                HighWaterMarkBytes = context.DiskUsageTracker?.PeakBytes ?? 0L,
                UnoptimizedSizeBytes = backupSize,
                ActualSizeBytes = backupSize,
                DomainBreakdown = domainBreakdown,
                PreparingDurationSeconds = context.Run.PreparingDurationSeconds,
                BackupThroughputBytesPerSec = backupResult.BackupThroughputBytesPerSec,
                BytesReceived = backupResult.BytesReceived,
                WireBytesReceived = backupResult.WireBytesReceived,
                WireBytesWritten = backupResult.WireBytesWritten,
                WireFilesReceived = backupResult.WireFilesReceived,
            });

            _log.LogInfo(device,
                "History entry added; Success={Success}, Duration={Duration}, Size={Size} bytes",
                backupResult.Success,
                backupResult.Duration,
                backupSize);

            try
            {
                // The same endTime stored in the history entry is used, so the registry and the
                // history agree on when the backup finished.
                _deviceRegistry.UpdateLastBackupTime(device.Udid, endTime);
                _log.LogInfo(device, "Device registry updated with last backup time");
            }
            catch (Exception updateEx)
            {
                _log.LogException(updateEx, device, "Failed to update device registry last backup time");
            }
        }
        catch (Exception ex)
        {
            _log.LogException(ex, device, "Failed to add backup to history");
        }

        // This line only keeps the method async, since all the work above runs synchronously.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Reads Manifest.db from the backup directory and returns the total backup size
    /// and a per-domain breakdown of sizes.
    /// </summary>
    /// <remarks>
    /// Manifest.db has three columns of interest: <c>domain</c>, <c>file</c>, and <c>flags</c>.
    /// Only file entries (flags == 1) are aggregated; all other entries are skipped.
    /// </remarks>
    private (long TotalBytes, Dictionary<string, DomainSavings>? Breakdown) ReadManifestData(
        string? backupPath, Device device)
    {
        if (string.IsNullOrEmpty(backupPath))
            return (0L, null);

        // The Snapshot subdirectory is checked first, and the device's backup root is used only
        // when no manifest exists there.
        var manifestPath = Path.Combine(backupPath, device.Udid, "Snapshot", "Manifest.db");
        if (!File.Exists(manifestPath))
        {
            manifestPath = Path.Combine(backupPath, device.Udid, "Manifest.db");
            if (!File.Exists(manifestPath))
            {
                _log.LogDebug(device, "Manifest.db not found — size/domain data unavailable");
                return (0L, null);
            }
        }

        try
        {
            // The database is opened read-only with pooling off, so no pooled connection keeps the
            // file open after disposal.
            var builder = new SqliteConnectionStringBuilder { DataSource = manifestPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
            var connectionString = builder.ToString();
            using var connection = new SqliteConnection(connectionString);
            connection.Open();

            // Per-domain running total of bytes, over file entries (flags == 1) only.
            long totalBytes = 0;
            var byDomainBytes = new Dictionary<string, long>(StringComparer.Ordinal);

            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT domain, file FROM Files WHERE flags = 1";
                using var reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    // Rows with a null domain are grouped under the empty-string key, so their
                    // sizes still count toward the total.
                    var domain = reader.Get<string>("domain") ?? string.Empty;
                    var blob = reader.Get<byte[]>("file");

                    long fileSize = ExtractSizeFromBlob(blob);
                    totalBytes += fileSize;

                    // GetValueOrDefault yields 0 for a domain not seen before. For example, two
                    // rows in one domain sized 100 and 50 accumulate to 150.
                    byDomainBytes[domain] = byDomainBytes.GetValueOrDefault(domain) + fileSize;
                }

                // With no rows, totalBytes is also 0, so the caller falls back to the directory
                // walk and no breakdown is stored.
                if (byDomainBytes.Count == 0)
                    return (totalBytes, null);

                // Build the final breakdown. File counts are not gathered here, so they are 0.
                var breakdown = new Dictionary<string, DomainSavings>(StringComparer.Ordinal);
                foreach (var (domain, bytes) in byDomainBytes)
                {
                    breakdown[domain] = new DomainSavings(bytes, bytes, 0);
                }

                _log.LogDebug(device,
                    "Manifest.db read: total={TotalBytes} bytes, {DomainCount} domains",
                    totalBytes, breakdown.Count);

                return (totalBytes, breakdown);
            }
        }
        catch (Exception ex)
        {
            // Any error while opening or querying returns the same result as a missing manifest,
            // so the caller falls back to the directory walk.
            _log.LogException(ex, device, "Failed to read Manifest.db (non-critical)");
            return (0L, null);
        }
    }

    private long CalculateBackupSize(string? backupPath, Device? device)
    {
        if (string.IsNullOrEmpty(backupPath))
        {
            _log.LogWarning(device, "Backup path is null or empty, cannot calculate size");
            return 0L;
        }

        try
        {
            // Each device's backup lives in its own <backupPath>\<udid>\ subdirectory.
            // Summing the whole parent would double-count other devices' backups.
            var deviceDir = Path.Combine(backupPath, device!.Udid);
            // Only this device's subdirectory is summed. When it is absent, the result is 0 rather
            // than a walk of the parent directory.
            if (!Directory.Exists(deviceDir))
            {
                _log.LogWarning(device, "Device backup directory not found: {Path}", deviceDir);
                return 0L;
            }

            var directoryInfo = new DirectoryInfo(deviceDir);
            // File lengths are summed recursively across all subdirectories. Any I/O or access
            // error stops the walk and ends in the catch below, which returns 0.
            var totalSize = directoryInfo.EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);

            _log.LogInfo(device, "Calculated backup size: {Size} bytes ({SizeMB:F2} MB)", totalSize, totalSize / (1024.0 * 1024.0));

            return totalSize;
        }
        catch (Exception ex)
        {
            _log.LogException(ex, device, "Failed to calculate backup size");
            return 0L;
        }
    }

    /// <summary>
    /// Extracts the "Size" value from an NSKeyedArchiver binary plist blob in Manifest.db.
    /// The blob structure is: { $objects: [ ... { Size: uint64 @UID } ... ], $top: { root: @UID } }
    /// </summary>
    private static long ExtractSizeFromBlob(byte[]? blob)
    {
        // A missing or empty blob counts as a file of 0 bytes rather than as an error.
        if (blob == null || blob.Length == 0)
            return 0;

        try
        {
            using var stream = new MemoryStream(blob);
            var root = PropertyListParser.Parse(stream);
            if (root is not NSDictionary dict)
                return 0;

            // Resolve $objects array
            if (!dict.TryGetValue("$objects", out var objectsObj) || objectsObj is not NSArray objectsArray)
                return 0;

            // Take the Size of the first dictionary that carries one
            foreach (var obj in objectsArray)
            {
                // The $objects array is scanned in order, and the first dictionary whose Size
                // resolves to a number wins. A Size that is neither a number nor a resolvable
                // reference is skipped, and the scan continues.
                if (obj is not NSDictionary fileDict)
                    continue;

                if (!fileDict.TryGetValue("Size", out var sizeObj))
                    continue;

                if (sizeObj is NSNumber sizeNum)
                    return sizeNum.ToLong();

                // Size may be a UID reference — resolve it
                if (sizeObj is UID uid)
                {
                    // A UID is an index into $objects: UID 5 resolves to objectsArray[5], provided
                    // that element is a number. An index out of range is ignored.
                    int idx = (int)uid.ToUInt64();
                    if (idx >= 0 && idx < objectsArray!.Count && objectsArray[idx] is NSNumber resolvedNum)
                        return resolvedNum.ToLong();
                }
            }

            return 0;
        }
        catch
        {
            // Blob parsing failed — return 0 (non-critical)
            return 0;
        }
    }
}
