using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Services;

/// <summary>
/// Manages the preparation and lifecycle of working directories for backup operations.
/// Copies essential backup databases to a temporary location
/// for isolation and safe processing without modifying the original backup.
/// </summary>
public sealed class WorkingDirectoryManager : ComponentBase, IWorkingDirectoryManager
{
    private readonly IDevicePathResolver _devicePathResolver;
    private const int MaxConcurrentExtractions = 5;
    private const string WorkingSubdirectory = "working";

    /// <summary>
    /// Initializes the working directory manager with required dependencies.
    /// </summary>
    /// <param name="logger">Logger for diagnostic output.</param>
    /// <param name="devicePathResolver">Resolver for accessing device backup paths.</param>
    public WorkingDirectoryManager(
        ILogger<WorkingDirectoryManager> logger,
        IDevicePathResolver devicePathResolver)
        : base(logger, "Working Dir")
    {
        _devicePathResolver = devicePathResolver ?? throw new ArgumentNullException(nameof(devicePathResolver));
    }

    /// <summary>
    /// Creates a working directory with all essential backup files extracted.
    /// Extracts ChatStorage.sqlite, AddressBook.sqlitedb, AddressBookImages.sqlitedb (optional),
    /// and CallHistory.db (optional) using their known backup file IDs.
    /// </summary>
    /// <param name="backupPath">Path to the MobileSync backup root directory.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <returns>A configured working directory ready for processing.</returns>
    /// <exception cref="ArgumentException">backupPath is null or empty.</exception>
    /// <exception cref="DirectoryNotFoundException">backupPath does not exist.</exception>
    /// <exception cref="InvalidOperationException">The device UDID cannot be determined from backupPath.</exception>
    /// <exception cref="FileNotFoundException">ChatStorage.sqlite or AddressBook.sqlitedb not found in backup.</exception>
    public async Task<WorkingDirectory> CreateAsync(string backupPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(backupPath))
            throw new ArgumentException("Backup path cannot be null or empty.", nameof(backupPath));

        if (!Directory.Exists(backupPath))
            throw new DirectoryNotFoundException($"Backup directory not found: {backupPath}");

        // Extract device UDID from backup path (the directory following "backup")
        var deviceUdid = ExtractUdidFromPath(backupPath);
        // A path with no segment following "backup" cannot be placed under a device folder, so it
        // is rejected before anything is created.
        if (string.IsNullOrWhiteSpace(deviceUdid))
            throw new InvalidOperationException($"Could not extract UDID from backup path: {backupPath}");

        // Create working directory inside the device's backup folder
        var backupRootPath = _devicePathResolver.GetBackupRootPath();
        // The working folder is built under the resolver's backup root, not under backupPath, so
        // it only lands inside the device folder when backupPath sits under that same root.
        var deviceBackupDir = Path.Combine(backupRootPath, deviceUdid);
        var workingParentDir = Path.Combine(deviceBackupDir, WorkingSubdirectory);
        // A fresh GUID per call keeps concurrent or repeated runs for the same device from sharing
        // or overwriting each other's copies.
        var tempPath = Path.Combine(workingParentDir, Guid.NewGuid().ToString());

        try
        {
            Directory.CreateDirectory(tempPath);
            LogInfo("Created working directory at {TempPath} for device {DeviceUdid}", tempPath, deviceUdid);
        }
        catch (Exception ex)
        {
            // Nothing was created yet if this fails, so the exception is rethrown without cleanup.
            LogException(ex, "Failed to create working directory at path: {TempPath} for device {DeviceUdid}", tempPath, deviceUdid);
            throw;
        }

        // Everything after the directory exists runs inside this try, so any failure, including
        // cancellation during a copy, deletes the partial folder before rethrowing.
        try
        {
            // === CRITICAL FILES ===

            // ChatStorage.sqlite (ID: 3d0d7e5fb2ce288813306e4d4636395e047a3d28)
            var chatStorageSource = GetBackupFilePath(backupPath, "3d0d7e5fb2ce288813306e4d4636395e047a3d28");
            // Both core databases are located before either copy starts, so a missing one fails
            // fast without copying anything.
            if (chatStorageSource == null)
                throw new FileNotFoundException("ChatStorage.sqlite not found in backup.", "3d0d7e5fb2ce288813306e4d4636395e047a3d28");

            // AddressBook.sqlitedb (ID: 31bb7ba8914766d4ba40d6dfb6113c8b614be442)
            var addressBookSource = GetBackupFilePath(backupPath, "31bb7ba8914766d4ba40d6dfb6113c8b614be442");
            if (addressBookSource == null)
                throw new FileNotFoundException("AddressBook.sqlitedb not found in backup.", "31bb7ba8914766d4ba40d6dfb6113c8b614be442");

            var chatStorageDest = Path.Combine(tempPath, "ChatStorage.sqlite");
            var addressBookDest = Path.Combine(tempPath, "AddressBook.sqlitedb");

            await CopyFileAsync(chatStorageSource, chatStorageDest, cancellationToken);
            await CopyFileAsync(addressBookSource, addressBookDest, cancellationToken);

            LogDebug("Copied core database files to working directory: ChatStorage and AddressBook");

            // === OPTIONAL FILES ===

            string? addressBookImagesDest = null;
            // Optional databases leave their destination path null when absent; callers must treat
            // a null AddressBookImagesPath or CallHistoryPath as "not in this backup".
            var addressBookImagesSource = GetBackupFilePath(backupPath, "cd6702cea29fe89cf280a76794405adb17f9a0ee");
            if (addressBookImagesSource != null)
            {
                addressBookImagesDest = Path.Combine(tempPath, "AddressBookImages.sqlitedb");
                await CopyFileAsync(addressBookImagesSource, addressBookImagesDest, cancellationToken);
                LogDebug("Copied AddressBookImages.sqlitedb to working directory");
            }

            string? callHistoryDest = null;
            var callHistorySource = GetBackupFilePath(backupPath, "5a4935c78a5255723f707230a451d79c540d2741");
            if (callHistorySource != null)
            {
                callHistoryDest = Path.Combine(tempPath, "CallHistory.db");
                await CopyFileAsync(callHistorySource, callHistoryDest, cancellationToken);
                LogDebug("Copied CallHistory.db to working directory");
            }

            // === SUCCESS ===

            return new WorkingDirectory
            {
                Path = tempPath,
                ChatStoragePath = chatStorageDest,
                AddressBookPath = addressBookDest,
                AddressBookImagesPath = addressBookImagesDest,
                CallHistoryPath = callHistoryDest,
                CreatedAtUtc = DateTime.UtcNow
            };
        }
        catch
        {
            // Clean up on failure
            try
            {
                if (Directory.Exists(tempPath))
                    Directory.Delete(tempPath, recursive: true);
            }
            catch (Exception ex)
            {
                LogException(ex, "Failed to clean up working directory {TempPath} after creation failure", tempPath);
            }

            // Rethrows the original exception even when cleanup fails; the cleanup error is only
            // logged.
            throw;
        }
    }

    /// <summary>
    /// Builds an attachment manifest by scanning the backup directory structure.
    /// Maps file IDs to absolute paths using the two-character prefix subdirectory convention.
    /// </summary>
    /// <param name="backupPath">Path to the MobileSync backup root directory containing Manifest.db.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <returns>Manifest containing file ID to path mappings for attachment lookup.</returns>
    /// <exception cref="ArgumentException">backupPath is null or empty.</exception>
    /// <exception cref="DirectoryNotFoundException">backupPath does not exist.</exception>
    /// <exception cref="FileNotFoundException">Manifest.db not found.</exception>
    public async Task<AttachmentManifest> BuildManifestAsync(string backupPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(backupPath))
            throw new ArgumentException("Backup path cannot be null or empty.", nameof(backupPath));

        if (!Directory.Exists(backupPath))
            throw new DirectoryNotFoundException($"Backup directory not found: {backupPath}");

        var manifestPath = Path.Combine(backupPath, "Manifest.db");
        if (!File.Exists(manifestPath))
            throw new FileNotFoundException("Manifest.db not found in backup directory.", manifestPath);

        LogInfo("Building attachment manifest from {BackupPath}", backupPath);

        var fileHashToPath = new Dictionary<string, string>();
        long totalSizeBytes = 0;

        // Iterate all two-character subdirectories: 00/, 01/, 02/, etc.
        var subdirs = Directory.GetDirectories(backupPath);
        foreach (var subdir in subdirs)
        {
            // Checked once per subfolder, so cancellation takes effect between folders, not
            // partway through one.
            cancellationToken.ThrowIfCancellationRequested();

            var prefix = Path.GetFileName(subdir);
            // GetDirectories does not return these entries, so this check never skips anything;
            // every subfolder, whatever its name, is scanned.
            if (prefix is "." or "..")
                continue;

            // Enumerate files in this subdirectory (file IDs are 40-char hex strings)
            var files = Directory.GetFiles(subdir);
            foreach (var filePath in files)
            {
                var fileName = Path.GetFileName(filePath);

                // Skip the metadata files we already referenced
                if (fileName == "3d0d7e5fb2ce288813306e4d4636395e047a3d28" ||
                    fileName == "31bb7ba8914766d4ba40d6dfb6113c8b614be442" ||
                    fileName == "cd6702cea29fe89cf280a76794405adb17f9a0ee" ||
                    fileName == "5a4935c78a5255723f707230a451d79c540d2741")
                    continue;

                // Keyed by file name only; a name seen twice keeps the last path found, and the
                // indexer assigns rather than adds so duplicates never throw.
                fileHashToPath[fileName] = filePath;

                var fileInfo = new FileInfo(filePath);
                // Each file adds one stat call; the total counts only indexed files, not the four
                // skipped databases.
                totalSizeBytes += fileInfo.Length;
            }
        }

        // Bytes to megabytes, e.g. 5,242,880 bytes is logged as 5.00 MB.
        LogInfo("Built attachment manifest with {FileCount} files, total size {TotalSizeMB:F2} MB",
            fileHashToPath.Count, totalSizeBytes / 1024.0 / 1024.0);

        return new AttachmentManifest
        {
            FileHashToPath = fileHashToPath,
            TotalSizeBytes = totalSizeBytes,
            CreatedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Cleans up a working directory and all its contents.
    /// Implementation swallows exceptions for best-effort cleanup.
    /// </summary>
    /// <param name="workingDirectory">Working directory to clean up.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <returns>Task that completes when cleanup is finished.</returns>
    /// <exception cref="ArgumentNullException">workingDirectory is null.</exception>
    public Task CleanupAsync(WorkingDirectory workingDirectory, CancellationToken cancellationToken = default)
    {
        if (workingDirectory == null)
            throw new ArgumentNullException(nameof(workingDirectory));

        try
        {
            // Exists check makes repeated cleanup of the same folder a no-op instead of an error.
            if (Directory.Exists(workingDirectory.Path))
            {
                Directory.Delete(workingDirectory.Path, recursive: true);
                LogInfo("Cleaned up working directory at {Path}", workingDirectory.Path);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed so cleanup never masks the outcome of the work that
            // preceded it; the folder may remain on disk.
            LogException(ex, "Failed to clean up working directory at {Path}. This is a best-effort operation.", workingDirectory.Path);
        }

        // Work is synchronous; the token is not observed.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Resolves a file ID to its absolute path within the backup structure.
    /// Two-character prefix subdirectories: backupPath/{prefix}/{fileId}.
    /// </summary>
    private static string? GetBackupFilePath(string backupPath, string fileId)
    {
        // Files are stored under a folder named by the first two characters of their ID, e.g. ID
        // "3d0d7e..." lives at backupPath/3d/3d0d7e.... The ID must be at least two characters or
        // the range throws.
        var prefix = fileId[..2];
        var path = Path.Combine(backupPath, prefix, fileId);
        // Returns null instead of throwing so callers decide whether a file is required or
        // optional.
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Copies a single file asynchronously.
    /// </summary>
    private async Task CopyFileAsync(string sourcePath, string destPath, CancellationToken cancellationToken)
    {
        // 81920 bytes is the default CopyToAsync buffer size, kept under the threshold for
        // large-object heap allocation.
        const int bufferSize = 81920; // 80 KB buffer for efficient copying

        // FileShare.Read lets other readers open the source while it is copied; FileMode.Create
        // overwrites an existing destination.
        using (var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, useAsync: true))
        using (var destStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, useAsync: true))
        {
            // Cancellation mid-copy leaves a partial destination file, which the caller's failure
            // path deletes with the whole folder.
            await sourceStream.CopyToAsync(destStream, bufferSize, cancellationToken);
        }
    }

    /// <summary>
    /// Extracts device UDID from backup path.
    /// Expected path format: ...backup/{udid}/... or ...backup/{udid}/working/{guid}
    /// </summary>
    private static string? ExtractUdidFromPath(string backupPath)
    {
        // Split by directory separator and take the directory following "backup"
        var parts = backupPath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        // Stops one short of the end so parts[i + 1] always exists; a path ending in "backup"
        // yields null. Only the first "backup" segment counts, matched case-insensitively, so
        // ".../Backup/abc/working/x" gives "abc".
        for (int i = 0; i < parts.Length - 1; i++)
        {
            // Look for "backup" directory, the next directory should be the UDID
            if (parts[i].Equals("Backup", StringComparison.OrdinalIgnoreCase))
            {
                return parts[i + 1];
            }
        }
        return null;
    }
}
