using System.Security.Cryptography;
using System.Text.Json;
using WeltaVio.Core.Infrastructure;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Detects changes in backup databases using hash-based comparison.
/// </summary>
public sealed class ChangeDetector : ComponentBase, IChangeDetector
{
    private readonly IDevicePathResolver _pathResolver;
    /// <summary>
    /// This constant is not read by any of the code here.
    /// </summary>
    private const int MaxHashComputationTimeMs = 100;
    private const string MetadataSubdirectory = "metadata";

    /// <summary>
    /// Initializes a new instance of the <see cref="ChangeDetector"/> class.
    /// </summary>
    /// <param name="logger">Logger for change detector operations.</param>
    /// <param name="pathResolver">Service for resolving device-specific storage paths.</param>
    public ChangeDetector(ILogger<ChangeDetector> logger, IDevicePathResolver pathResolver)
        : base(logger, "ChangeDetector")
    {
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
    }

    /// <summary>
    /// Analyzes whether a backup requires extraction by comparing file hashes.
    /// </summary>
    /// <param name="device">Device being analyzed.</param>
    /// <param name="backupPath">Path to backup directory containing Manifest.db.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Extraction decision: Skip, Incremental, or Full.</returns>
    public async Task<ExtractionDecision> AnalyzeChangesAsync(
        Device device,
        string backupPath,
        CancellationToken cancellationToken = default)
    {
        if (device == null) throw new ArgumentNullException(nameof(device));
        // The UDID names the metadata file, so an empty UDID would produce a nameless, shared
        // metadata path.
        if (string.IsNullOrWhiteSpace(device.Udid)) throw new ArgumentException("Device UDID cannot be null or empty.", nameof(device));
        if (string.IsNullOrWhiteSpace(backupPath)) throw new ArgumentException("Backup path cannot be null or empty.", nameof(backupPath));

        // Validate backup path exists
        if (!Directory.Exists(backupPath))
            throw new DirectoryNotFoundException($"Backup directory not found: {backupPath}");

        // The Snapshot location is checked first; the root Manifest.db is used only when the
        // Snapshot copy is absent.
        var manifestPath = Path.Combine(backupPath, "Snapshot", "Manifest.db");
        if (!File.Exists(manifestPath))
        {
            manifestPath = Path.Combine(backupPath, "Manifest.db");
            if (!File.Exists(manifestPath))
                throw new FileNotFoundException("Manifest.db not found in backup directory. Checked both Snapshot/Manifest.db and Manifest.db locations.", manifestPath);
        }

        LogInfo(device, "Analyzing changes at {BackupPath}", backupPath);

        // Hash Manifest.db (always, regardless of count)
        var currentManifestHash = await ComputeFileHashAsync(manifestPath, cancellationToken);

        // Get previous metadata
        var previousMetadata = await GetMetadataAsync(device, cancellationToken);
        // With no saved metadata there is nothing to compare against; a metadata file that cannot
        // be read also returns null, so it also forces a full run.
        if (previousMetadata == null)
        {
            LogInfo(device, "No previous extraction metadata found. Full extraction required.");
            return ExtractionDecision.Full;
        }

        // Fast check: Has Manifest.db changed?
        if (currentManifestHash != previousMetadata.ManifestHash)
        {
            LogInfo(device, "Manifest hash changed (was {PreviousHash}, now {CurrentHash}). Full extraction required.",
                previousMetadata.ManifestHash, currentManifestHash);
            return ExtractionDecision.Full;
        }

        LogDebug(device, "Manifest hash matches. Checking individual file hashes.");

        // Hash ChatStorage.sqlite and AddressBook.sqlitedb
        var chatStorageFileId = "3d0d7e5fb2ce288813306e4d4636395e047a3d28"; // ChatStorage.sqlite
        var addressBookFileId = "31bb7ba8914766d4ba40d6dfb6113c8b614be442"; // AddressBook.sqlitedb
        var chatStoragePath = GetBackupFilePath(backupPath, chatStorageFileId);
        var addressBookPath = GetBackupFilePath(backupPath, addressBookFileId);

        // If either database is missing, a per-file comparison is not possible, so a full run is
        // chosen instead of skip or incremental.
        if (chatStoragePath == null || addressBookPath == null)
        {
            LogWarning(device, "Required database files not found in backup. Full extraction required.");
            return ExtractionDecision.Full;
        }

        var currentChatStorageHash = await ComputeFileHashAsync(chatStoragePath, cancellationToken);
        var currentAddressBookHash = await ComputeFileHashAsync(addressBookPath, cancellationToken);

        // Check if any file changed
        var chatStorageChanged = currentChatStorageHash != previousMetadata.ChatStorageHash;
        var addressBookChanged = currentAddressBookHash != previousMetadata.AddressBookHash;

        // Skip is returned only when the manifest and both database hashes all match what was
        // saved last time.
        if (!chatStorageChanged && !addressBookChanged)
        {
            LogInfo(device, "No changes detected. Extraction can be skipped.");
            return ExtractionDecision.Skip;
        }

        LogInfo(device, "File changes detected (ChatStorage: {ChatChanged}, AddressBook: {AddressChanged}). Incremental extraction required.",
            chatStorageChanged, addressBookChanged);

        // Incremental is chosen when the manifest is unchanged but at least one database differs.
        return ExtractionDecision.Incremental;
    }

    /// <summary>
    /// Updates extraction metadata after successful extraction.
    /// </summary>
    /// <param name="device">Device that was extracted.</param>
    /// <param name="metadata">Metadata to save.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task UpdateMetadataAsync(
        Device device,
        ExtractionMetadata metadata,
        CancellationToken cancellationToken = default)
    {
        if (device == null) throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid)) throw new ArgumentException("Device UDID cannot be null or empty.", nameof(device));
        if (metadata == null) throw new ArgumentNullException(nameof(metadata));

        // The metadata directory is created as a side effect of building the path.
        var metadataPath = GetMetadataFilePath(device.Udid);
        var json = JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true });
        // The existing file is overwritten in a single write, with no temporary file in between.
        await File.WriteAllTextAsync(metadataPath, json, cancellationToken);
        LogInfo(device, "Updated extraction metadata at {Path}", metadataPath);
    }

    /// <summary>
    /// Gets current extraction metadata for a device.
    /// </summary>
    /// <param name="device">Device to get metadata for.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Metadata if found, null otherwise.</returns>
    public async Task<ExtractionMetadata?> GetMetadataAsync(Device device, CancellationToken cancellationToken = default)
    {
        if (device == null) throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.Udid)) throw new ArgumentException("Device UDID cannot be null or empty.", nameof(device));

        var metadataPath = GetMetadataFilePath(device.Udid);
        if (!File.Exists(metadataPath))
            return null;

        try
        {
            var json = await File.ReadAllTextAsync(metadataPath, cancellationToken);
            // Deserialize can return null for JSON null content, which callers treat the same as
            // missing metadata.
            return JsonSerializer.Deserialize<ExtractionMetadata>(json);
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to read extraction metadata from {Path}", metadataPath);
            return null;
        }
    }

    /// <summary>
    /// Gets the file path for extraction metadata JSON.
    /// </summary>
    /// <param name="udid">Device UDID.</param>
    /// <returns>Full path to metadata file.</returns>
    private string GetMetadataFilePath(string udid)
    {
        var dbPath = _pathResolver.GetDatabasePath(udid);
        // The metadata folder sits next to the device database, so both share the same per-device
        // directory.
        var deviceDir = Path.GetDirectoryName(dbPath)!;
        var metadataDir = Path.Combine(deviceDir, MetadataSubdirectory);
        Directory.CreateDirectory(metadataDir);
        // One file per device, named by UDID, so saving again replaces the previous metadata.
        return Path.Combine(metadataDir, $"{udid}.json");
    }

    /// <summary>
    /// Gets the actual file path in backup directory for a given file ID.
    /// iOS 10.0+ uses subdirectories based on first 2 characters of file ID.
    /// </summary>
    /// <param name="backupPath">Backup directory root.</param>
    /// <param name="fileId">File ID (SHA1 hash).</param>
    /// <returns>Full path to backup file or null if not found.</returns>
    private static string? GetBackupFilePath(string backupPath, string fileId)
    {
        // iOS 10.0+ backup directory structure: 2-char subdirectory based on file ID
        var subdirectory = fileId.Substring(0, 2);
        var filePath = Path.Combine(backupPath, subdirectory, fileId);

        if (!File.Exists(filePath))
            return null;

        return filePath;
    }

    /// <summary>
    /// Computes SHA-256 hash of a file.
    /// </summary>
    /// <param name="filePath">Path to file to hash.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Hexadecimal hash string.</returns>
    private async Task<string> ComputeFileHashAsync(string filePath, CancellationToken cancellationToken)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        var hashBytes = await sha256.ComputeHashAsync(stream, cancellationToken);
        // Lower-case hex keeps the result comparable with hashes saved earlier by this method; the
        // comparisons use ordinal string equality.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }
}
