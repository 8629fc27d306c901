using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace WeltaVio.Service.Orchestration;

/// <summary>
/// One-time startup task that imports legacy backup-history.json files into the
/// <c>Backups</c> table.
///
/// Behavior:
///   • For each device folder under the backup root, looks for <c>backup-history.json</c>.
///   • Reads + deserializes it. Parse errors are logged and the file is left in place.
///   • Hands the entries to the repository for import.
///   • After a successful import, RENAMES the file to <c>backup-history.json.imported</c>
///     so it survives as a backup in case of rollback.
///   • The rename is gated by the <c>BackupConfiguration.RetireBackupHistoryJson</c>
///     setting.
/// </summary>
public sealed class BackupHistoryJsonImporter : ComponentBase
{
    /// <summary>
    /// Passed to the repository as the per-device retention cap during import.
    /// </summary>
    private const int MaxHistoryEntriesPerDevice = 100;
    private const string HistoryFileName = "backup-history.json";
    private const string RetiredSuffix = ".imported";

    private readonly IDevicePathResolver _pathResolver;
    private readonly IBackupHistoryRepository _repository;
    private readonly IConfigurationManager _configurationManager;

    public BackupHistoryJsonImporter(
        IDevicePathResolver pathResolver,
        IBackupHistoryRepository repository,
        IConfigurationManager configurationManager,
        ILogger<BackupHistoryJsonImporter> logger)
        : base(logger, "History Import")
    {
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
        _repository   = repository   ?? throw new ArgumentNullException(nameof(repository));
        _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
    }

    // ---------------------------------------------------------------------
    // Public API — runs the full one-time import loop
    // ---------------------------------------------------------------------

    public async Task ImportAllAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var backupRoot = _pathResolver.GetBackupRootPath();
            if (!Directory.Exists(backupRoot))
            {
                return;
            }

            // Configuration is read once, so changing the retire setting has no effect until the
            // next run.
            var config = await _configurationManager.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
            var retireJson = config.Backup.RetireBackupHistoryJson;

            var imported = 0;
            foreach (var deviceDir in Directory.GetDirectories(backupRoot))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var udid = Path.GetFileName(deviceDir);
                if (string.IsNullOrEmpty(udid)) continue;

                var historyFile = Path.Combine(deviceDir, HistoryFileName);
                // Devices without a history file are skipped. A file already renamed to the
                // retired name no longer matches, which keeps re-runs from importing it again.
                if (!File.Exists(historyFile)) continue;

                imported += await ImportDeviceAsync(udid, historyFile, retireJson, cancellationToken).ConfigureAwait(false);
            }

            if (imported > 0)
                LogInfo("Imported {Count} backup-history entries from JSON into the Backups table", imported);
            else
                LogDebug("Backup-history JSON import: no new entries to import");
        }
        catch (OperationCanceledException)
        {
            LogInfo("Backup-history JSON import cancelled");
            throw;
        }
        catch (Exception ex)
        {
            LogException(ex, "Backup-history JSON import failed (non-critical)");
        }
    }

    // ---------------------------------------------------------------------
    // Per-device import + retire
    // ---------------------------------------------------------------------

    private async Task<int> ImportDeviceAsync(
        string udid,
        string historyFile,
        bool retireJson,
        CancellationToken cancellationToken)
    {
        // Returns how many rows the repository reported as inserted, which can be less than the
        // number of entries in the file. Any failure for this device is logged and counted as
        // zero.
        try
        {
            var entries = ReadHistoryFile(udid, historyFile);
            // An empty, null or unreadable file returns here before the retire step, so a file
            // that failed to parse stays in place for a later run.
            if (entries.Count == 0)
                return 0;

            var inserted = await _repository.ImportAsync(udid, entries, MaxHistoryEntriesPerDevice, cancellationToken)
                .ConfigureAwait(false);

            LogDebug("Imported {Inserted}/{Total} entries for device {Udid}", inserted, entries.Count, udid);

            // Retiring happens only after ImportAsync returns without throwing. If the import
            // fails, the JSON is kept and will be retried.
            if (retireJson)
                RetireJsonFile(udid, historyFile);

            return inserted;
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to import backup-history JSON for device {Udid}", udid);
            return 0;
        }
    }

    /// <summary>
    /// Never throws. A parse or read error is logged and yields an empty list.
    /// </summary>
    private List<BackupHistoryEntry> ReadHistoryFile(string udid, string historyFile)
    {
        try
        {
            var json = File.ReadAllText(historyFile);
            var entries = JsonSerializer.Deserialize<List<BackupHistoryEntry>>(json);
            if (entries is null)
                return [];

            // Entries without a usable device get one built from the folder's udid.
            foreach (var entry in entries)
            {
                // A device that exists but has a blank udid keeps its name, model and version.
                // Only the udid is taken from the folder name.
                if (entry.Device is null || string.IsNullOrWhiteSpace(entry.Device.Udid))
                {
                    entry.Device = new Device
                    {
                        Udid = udid,
                        DeviceName =  entry.Device?.DeviceName ?? string.Empty,
                        DeviceModel = entry.Device?.DeviceModel ?? string.Empty,
                        ProductVersion = entry.Device?.ProductVersion ??  string.Empty
                    };
                }
            }

            return entries;
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to read/parse backup-history JSON at {File}", historyFile);
            return [];
        }
    }

    private void RetireJsonFile(string udid, string historyFile)
    {
        try
        {
            // For example, backup-history.json becomes backup-history.json.imported in the same
            // folder.
            var retiredPath = historyFile + RetiredSuffix;

            // If a previous import already retired an older file at this path, clobber it so the
            // new rename succeeds.
            if (File.Exists(retiredPath))
                File.Delete(retiredPath);

            // If the move fails after the old retired file was deleted, the original still exists
            // and is imported again on the next run.
            File.Move(historyFile, retiredPath);
            LogInfo("Retired backup-history JSON for device {Udid} (renamed to {Suffix})", udid, RetiredSuffix);
        }
        catch (Exception ex)
        {
            // Non-fatal: the entries were already imported; the file stays in place.
            LogWarning("Could not retire backup-history JSON for device {Udid}: {Message}", udid, ex.Message);
        }
    }
}
