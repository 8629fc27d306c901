using Claunia.PropertyList;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WeltaVio.Service.Components;

/// <summary>
/// Storage optimization sweep: scans Manifest.db file rows, accumulates
/// unoptimized and actual byte totals per domain, and replaces
/// already-backed-up files on disk with zero-byte stubs when the rules
/// classify them as Stub.
/// </summary>
internal sealed class StorageOptimizationSweepRunner
{
    /// <summary>
    /// Report progress every N rows.
    /// </summary>
    private const int ProgressReportBatchSize = 500;

    /// <summary>
    /// Also report if this many milliseconds have elapsed since the last report,
    /// ensuring the UI updates even if rows are processed in unusually large batches.
    /// </summary>
    private const double ProgressReportIntervalMs = 250;

    private readonly BackupRulesEngine _rulesEngine;
    private readonly ILogger _logger;
    private readonly LoggingHelper _log;

    public StorageOptimizationSweepRunner(BackupRulesEngine rulesEngine, ILogger logger)
    {
        _rulesEngine = rulesEngine ?? throw new ArgumentNullException(nameof(rulesEngine));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _log = new LoggingHelper(logger, "StorageSweep");
    }

    public async Task<StorageSweepResult> RunAsync(StorageOptimizationContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The manifest is only read here, and pooling is off so no pooled handle keeps the file
        // open after the sweep returns.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = context.ManifestPath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };

        await using var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(cancellationToken);

        // First, get a total count for progress reporting
        var totalRows = 0L;
        // The count uses the same flags = 1 filter as the main query below, so the percentage
        // reaches 100 on the last row.
        await using (var countCmd = connection.CreateCommand())
        {
            countCmd.CommandText = "SELECT COUNT(*) FROM Files WHERE flags = 1";
            totalRows = Convert.ToInt64(await countCmd.ExecuteScalarAsync(cancellationToken));
        }
        _log.LogInfo(context.Device, "Manifest.db contains {TotalRows} file entries (flags=1)", totalRows);

        long unoptimizedBytes = 0;
        long actualBytes = 0;
        var sweepFilesStubbed = 0;
        var sweepBytesSaved = 0L;
        var rowsProcessed = 0L;
        // Ordinal keys, so domains that differ only in case or culture rules stay separate
        // buckets.
        var domainUnoptimized = new Dictionary<string, long>(StringComparer.Ordinal);
        var domainActual = new Dictionary<string, long>(StringComparer.Ordinal);
        var lastProgressReport = DateTime.UtcNow;

        // File rows (flags = 1) with their metadata blobs.
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT fileID, domain, relativePath, file FROM Files WHERE flags = 1";

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Columns are read by name, so the SELECT list below must keep these exact column
            // names.
            var fileId = reader.Get<string>("fileID");
            // A null domain or path is folded into the empty string, so such rows share one
            // empty-key bucket instead of failing the dictionary lookup.
            var domain = reader.Get<string>("domain") ?? string.Empty;
            var relativePath = reader.Get<string>("relativePath") ?? string.Empty;

            var blob = reader.Get<byte[]>("file");
            rowsProcessed++;
            // A missing, empty or unparseable blob yields 0, so the row is still counted but adds
            // no bytes.
            var fileSize = ExtractSizeFromBlob(blob);

            // Accumulate totals
            unoptimizedBytes += fileSize;
            // Every row adds to the unoptimized total before classification; only the actual total
            // depends on the stub decision.
            domainUnoptimized[domain] = domainUnoptimized.GetValueOrDefault(domain) + fileSize;

            // Only a Stub decision leads to disk changes; every other decision lands in the else
            // branch and counts as kept.
            var decision = _rulesEngine.ClassifyManifestEntry(domain, relativePath);
            var shouldStub = decision == RuleDecision.Stub;

            // Check for zero-byte regression: if on-disk file is already 0 bytes but
            // Manifest expects data, skip the stub operation to preserve the regression detection
            // path in the Execute phase (which will delete and restore).
            if (!string.IsNullOrEmpty(fileId) && shouldStub)
            {
                // Files under FileId-sharded directories: diskPath = {backup}/{shard}/{fileId}
                var diskPath = Path.Combine(context.BackupPath, fileId[..2], fileId);
                // A row marked for stubbing whose file is absent from disk adds to neither actual
                // bytes nor the stub count.
                if (File.Exists(diskPath))
                {
                    // Zero-byte regression guard: if on-disk file is already 0 bytes but
                    // Manifest expects data, skip stub so Execute phase can detect and repair it.
                    // If FileInfo.Length fails (permission/lock error), fall through to Stub —
                    // if the file can't be measured, stubbing will naturally fail and be logged
                    // in the Stub error handler below.
                    long onDiskSize = 0;
                    try
                    {
                        onDiskSize = new FileInfo(diskPath).Length;
                    }
                    catch
                    {
                        // If measurement fails, continue to Stub — the Stub attempt will fail
                        // and log the error, recording the file as actual in the catch block.
                    }

                    // Example: the manifest says 4096 bytes and the disk file is 0 bytes, so the
                    // row is skipped; it is then left out of the actual totals and the progress
                    // check for this row.
                    if (onDiskSize == 0 && fileSize > 0)
                    {
                        // File is genuinely zero-byte on disk AND Manifest expects data;
                        // skip the Stub refresh so the Execute phase still sees zero bytes
                        // and can detect the regression.
                        continue;
                    }

                    // File size is either measured successfully with non-zero state,
                    // or the measurement failed — attempt the Stub in both cases.
                    try
                    {
                        // Delete then create leaves a zero-length file at the same path, so the
                        // shard layout and file name are kept.
                        File.Delete(diskPath);
                        using (File.Create(diskPath)) { }

                        // This line is reached only after both the delete and the create succeed,
                        // so a half-done stub is not counted.
                        sweepFilesStubbed++;
                        // Use on-disk size if measurable; fall back to manifest size
                        var stubSize = onDiskSize > 0 ? onDiskSize : fileSize;
                        // Example: 10 stubbed files of 1 MB each add 10 MB here; none of them
                        // count toward actual bytes.
                        sweepBytesSaved += stubSize;

                        context.DiskUsageTracker?.OnSweepFileStubbed(stubSize);

                        _log.LogDebug(context.Device, "Stubbed backup file (zero bytes): {Domain}/{RelativePath}", domain, relativePath);
                    }
                    catch (Exception ex)
                    {
                        _log.LogException(ex, context.Device, "Failed to stub backup file {DiskPath} — counting in actual size", diskPath);

                        // Treat as actual (no change)
                        actualBytes += fileSize;
                        // A file that could not be stubbed still holds its data, so it counts as
                        // kept in both the total and its domain.
                        domainActual[domain] = domainActual.GetValueOrDefault(domain) + fileSize;
                    }
                }
            }
            else
            {
                // Keep this file - count as actual
                actualBytes += fileSize;
                domainActual[domain] = domainActual.GetValueOrDefault(domain) + fileSize;
            }

            // Report progress periodically so small archives (< ProgressReportBatchSize rows)
            // still get meaningful updates.
            var batchReady = rowsProcessed % ProgressReportBatchSize == 0;
            // Either trigger fires a report: every 500 rows, or once 250 ms have passed since the
            // last one.
            var intervalReady = (DateTime.UtcNow - lastProgressReport).TotalMilliseconds >= ProgressReportIntervalMs;
            // A totalRows of 0 is guarded here because it is the divisor in the percentage below.
            if (context.Progress != null && totalRows > 0 && (batchReady || intervalReady))
            {
                // The timer is reset only when a report is actually sent.
                lastProgressReport = DateTime.UtcNow;
                context.Progress.Report(new BackupProgress
                {
                    Device = context.Device,
                    State = global::WeltaVio.Devices.Contracts.Models.DeviceState.OptimizingStorage,
                    PercentComplete = (int)(rowsProcessed * 100 / totalRows),
                    CurrentFile = $"{domain}/{relativePath}",
                    IsOverallProgress = true
                });
            }
        }

        // Build per-domain summary
        var domainSummaries = new Dictionary<string, DomainSavings>(StringComparer.Ordinal);
        // Domains are listed from the unoptimized map, which holds every domain seen; a domain
        // with no kept files gets 0 actual bytes.
        foreach (var kvp in domainUnoptimized)
        {
            var domain = kvp.Key;
            var unoptBytes = kvp.Value;
            var actBytes = domainActual.GetValueOrDefault(domain);
            var savingsPercent = 0;
            domainSummaries[domain] = new DomainSavings(unoptBytes, actBytes, savingsPercent);
        }

        return new StorageSweepResult(unoptimizedBytes, actualBytes, sweepFilesStubbed, sweepBytesSaved, domainSummaries);
    }

    /// <summary>
    /// Extract the Size field from the NSKeyedArchiver-encoded plist blob.
    /// Uses Claunia.PropertyList to navigate the $objects array for the MBFile instance.
    /// </summary>
    private long ExtractSizeFromBlob(byte[] blob)
    {
        if (blob == null || blob.Length == 0)
            return 0;

        try
        {
            using var ms = new MemoryStream(blob);
            var rootObj = PropertyListParser.Parse(ms);

            if (rootObj is not NSDictionary rootDict)
                return 0;

            // NSKeyedArchiver structure: { $archiver, $top, $objects, $version }
            if (!rootDict.TryGetValue("$objects", out var objectsObj) ||
                objectsObj is not NSArray objectsArray)
            {
                return 0;
            }

            // Look through $objects for dictionary with Size field
            foreach (var item in objectsArray)
            {
                // The first dictionary in $objects that carries a Size key decides the result;
                // later entries are never looked at.
                if (item is NSDictionary dict && dict.TryGetValue("Size", out var sizeVal))
                {
                    // Size value might be UID reference to another object
                    if (sizeVal is NSNumber num)
                        return num.ToLong();

                    // If it's a UID, dereference it to the target object in $objects array
                    if (sizeVal is UID uid)
                    {
                        // A UID points into $objects by index; one outside the array falls through
                        // to the next entry.
                        var index = (int)uid.ToUInt64();
                        if (index >= 0 && index < objectsArray.Count && objectsArray[index] is NSNumber targetNum)
                            return targetNum.ToLong();
                    }
                }
            }

            return 0;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to extract Size from file BLOB");
            // Parse errors are logged at debug level and count as size 0, so one bad blob cannot
            // stop the sweep.
            return 0;
        }
    }
}
