/*
 * Saves ExtractionState snapshots as camelCase JSON through CheckpointFileManager, and loads,
 * deletes, lists and ages them out. Create picks its file path from the state's DeviceUdid. Load
 * and delete find a file by scanning every device subdirectory under the backup root and matching
 * file names against the checkpoint ID. Listing is limited to the current device from
 * IDeviceContextAccessor, so it needs a device context to be set. Most failures are logged and
 * rethrown as InvalidOperationException, while errors on single files during cleanup and listing
 * are logged and skipped.
 */
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Core.Services;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Manages extraction checkpoints for fault tolerance and resume capability
/// </summary>
public class CheckpointManager : ComponentBase, ICheckpointManager
{
    /// <summary>
    /// Every per-device path and every read, write and delete goes through _fileManager.
    /// _devicePathResolver is used only to find the backup root for scans that cover all devices.
    /// </summary>
    private readonly CheckpointFileManager _fileManager;
    private readonly IDevicePathResolver _devicePathResolver;
    private readonly IDeviceContextAccessor _contextAccessor;

    /// <summary>
    /// Initializes a new instance of the <see cref="CheckpointManager"/> class
    /// </summary>
    /// <param name="logger">Logger instance</param>
    /// <param name="fileManager">Checkpoint file manager for file operations</param>
    /// <param name="devicePathResolver">Device path resolver for backup root path</param>
    /// <param name="contextAccessor">Device context accessor</param>
    public CheckpointManager(
        ILogger<CheckpointManager> logger,
        CheckpointFileManager fileManager,
        IDevicePathResolver devicePathResolver,
        IDeviceContextAccessor contextAccessor)
        : base(logger, "CheckpointManager")
    {
        _fileManager = fileManager ?? throw new ArgumentNullException(nameof(fileManager));
        _devicePathResolver = devicePathResolver ?? throw new ArgumentNullException(nameof(devicePathResolver));
        _contextAccessor = contextAccessor ?? throw new ArgumentNullException(nameof(contextAccessor));
    }

    /// <summary>
    /// Gets the device (resolves from context accessor)
    /// </summary>
    protected Device Device => _contextAccessor.Current?.Device
        ?? throw new InvalidOperationException("DeviceContext not set");

    /// <inheritdoc/>
    public async Task<string> CreateCheckpointAsync(ExtractionState state, CancellationToken cancellationToken = default)
    {
        // These checks mirror the validation in LoadCheckpointAsync, so a checkpoint this method
        // writes can be loaded again. DeviceUdid also picks the device directory the file is
        // written to.
        if (state == null)
        {
            throw new ArgumentNullException(nameof(state));
        }

        if (string.IsNullOrWhiteSpace(state.DeviceUdid))
        {
            throw new ArgumentException("DeviceUdid cannot be null or whitespace", nameof(state));
        }

        if (string.IsNullOrWhiteSpace(state.BackupPath))
        {
            throw new ArgumentException("BackupPath cannot be null or whitespace", nameof(state));
        }

        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // Generate checkpoint ID if not set
            var checkpointId = state.CheckpointId ?? Guid.NewGuid().ToString();
            // The caller's state object is changed here: its CheckpointId and CreatedAt are set
            // before serialization, so the caller's object and the saved JSON hold the same
            // values.
            state.CheckpointId = checkpointId;
            state.CreatedAt = DateTime.UtcNow;

            // Get checkpoint file path
            var checkpointPath = _fileManager.GetCheckpointFilePath(state.DeviceUdid, checkpointId);

            // Serialize checkpoint state to JSON (using camelCase to match C# property naming convention)
            var jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            // The naming policy must match the one used when loading. System.Text.Json matches
            // property names case-sensitively by default, so a different policy would leave
            // properties unbound on load.
            var jsonContent = System.Text.Json.JsonSerializer.Serialize(state, jsonOptions);

            // Write checkpoint file using file manager
            cancellationToken.ThrowIfCancellationRequested();
            await _fileManager.WriteCheckpointAsync(checkpointPath, jsonContent);

            // The nullable accessor is used rather than the Device property, so logging cannot
            // throw after the file has already been written when no device context is set.
            var device = _contextAccessor.Current?.Device;
            LogInfo(device,
                "Created checkpoint {CheckpointId} for device {DeviceUdid} at phase {Phase}",
                checkpointId, state.DeviceUdid, state.Phase);

            return checkpointId;
        }
        catch (Exception ex) when (ex is not ArgumentException)
        {
            // Anything other than ArgumentException is wrapped, including an
            // OperationCanceledException from the cancellation check inside the try.
            LogException(ex, "Failed to create checkpoint for device {DeviceUdid}", state.DeviceUdid);
            throw new InvalidOperationException($"Failed to create checkpoint", ex);
        }
    }

    /// <inheritdoc/>
    public async Task<ExtractionState> LoadCheckpointAsync(string checkpointId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(checkpointId))
        {
            throw new ArgumentException("CheckpointId cannot be null or whitespace", nameof(checkpointId));
        }

        // Validate checkpoint ID length to prevent MAX_PATH violations
        CheckpointFileManager.ValidateCheckpointIdLength(checkpointId);

        // This check runs before the scan in FindCheckpointPath, which can walk every device
        // directory.
        cancellationToken.ThrowIfCancellationRequested();

        // Find checkpoint file path
        var checkpointPath = FindCheckpointPath(checkpointId);
        // checkpointPath is null when no file name matches or when the scan failed. In that case
        // the FileNotFoundException carries a null file name.
        if (checkpointPath == null || !_fileManager.CheckpointExists(checkpointPath))
        {
            LogWarning("Checkpoint {CheckpointId} not found at {Path}", checkpointId, checkpointPath);
            throw new FileNotFoundException($"Checkpoint {checkpointId} not found", checkpointPath);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Read checkpoint file content using file manager
            var jsonContent = await _fileManager.ReadCheckpointAsync(checkpointPath);

            // Deserialize checkpoint state
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            // These options must match the ones in CreateCheckpointAsync. If names do not match,
            // properties stay at their defaults and the validation below rejects the state.
            var state = System.Text.Json.JsonSerializer.Deserialize<ExtractionState>(jsonContent, jsonOptions);

            if (state == null)
            {
                throw new InvalidOperationException("Deserialized checkpoint state is null");
            }

            // Validate loaded state
            if (string.IsNullOrWhiteSpace(state.DeviceUdid))
            {
                // These InvalidOperationExceptions pass through unwrapped, because the general
                // catch below excludes that type.
                throw new InvalidOperationException("Checkpoint contains invalid DeviceUdid");
            }

            if (string.IsNullOrWhiteSpace(state.BackupPath))
            {
                throw new InvalidOperationException("Checkpoint contains invalid BackupPath");
            }

            LogInfo(
                "Loaded checkpoint {CheckpointId} for device {DeviceUdid} at phase {Phase}",
                checkpointId, state.DeviceUdid, state.Phase);

            return state;
        }
        catch (JsonException ex)
        {
            // This catch comes before the general one, so malformed JSON is reported as a
            // corrupted checkpoint, not as a load failure.
            LogException(ex, "Checkpoint {CheckpointId} is corrupted or invalid", checkpointId);
            throw new InvalidOperationException($"Checkpoint {checkpointId} is corrupted", ex);
        }
        catch (Exception ex) when (ex is not FileNotFoundException and not InvalidOperationException)
        {
            // FileNotFoundException and InvalidOperationException are filtered out, so the
            // validation errors above reach the caller as they are. Any other error, including
            // cancellation, is wrapped.
            LogException(ex, "Failed to load checkpoint {CheckpointId}", checkpointId);
            throw new InvalidOperationException($"Failed to load checkpoint {checkpointId}", ex);
        }
    }

    /// <inheritdoc/>
    public async Task DeleteCheckpointAsync(string checkpointId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(checkpointId))
        {
            throw new ArgumentException("CheckpointId cannot be null or whitespace", nameof(checkpointId));
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Find checkpoint file path
        var checkpointPath = FindCheckpointPath(checkpointId);
        // Deleting a checkpoint that is missing or cannot be found is a silent no-op, so repeated
        // deletes do not throw.
        if (checkpointPath == null || !_fileManager.CheckpointExists(checkpointPath))
        {
            LogDebug("Checkpoint {CheckpointId} does not exist, nothing to delete", checkpointId);
            return;
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            await _fileManager.DeleteCheckpointAsync(checkpointPath);
            LogInfo("Deleted checkpoint {CheckpointId}", checkpointId);
        }
        catch (Exception ex)
        {
            // Every failure here is wrapped, including cancellation raised by the check inside the
            // try.
            LogException(ex, "Failed to delete checkpoint {CheckpointId}", checkpointId);
            throw new InvalidOperationException($"Failed to delete checkpoint {checkpointId}", ex);
        }
    }

    /// <inheritdoc/>
    public async Task<int> CleanupOldCheckpointsAsync(TimeSpan olderThan, CancellationToken cancellationToken = default)
    {
        // A zero or negative age would make every existing file look old enough to delete, so it
        // is rejected.
        if (olderThan <= TimeSpan.Zero)
        {
            throw new ArgumentException("olderThan must be greater than zero", nameof(olderThan));
        }

        try
        {
            // Get all checkpoint files across all devices
            var checkpointFiles = GetAllCheckpointFilesAcrossDevices();
            // Example: with olderThan of 7 days, a file last written 8 days ago is older than the
            // cutoff and is deleted, while one written 6 days ago is kept.
            var cutoffDate = DateTime.UtcNow - olderThan;
            var deletedCount = 0;

            foreach (var filePath in checkpointFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    var fileInfo = _fileManager.GetFileInfo(filePath);
                    // Age comes from the file's last write time on disk, not from the CreatedAt
                    // stored in the JSON.
                    if (fileInfo.LastWriteTimeUtc < cutoffDate)
                    {
                        await _fileManager.DeleteCheckpointAsync(filePath);
                        deletedCount++;
                        LogDebug("Deleted old checkpoint {FileName}", fileInfo.Name);
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one file does not stop the sweep, and that file is not counted.
                    // The cancellation check sits outside this inner try, so cancellation reaches
                    // the outer catch and is wrapped.
                    LogException(ex, "Failed to delete checkpoint file {FilePath}", filePath);
                    // Continue with next file
                }
            }

            if (deletedCount > 0)
            {
                // TotalDays is fractional, so a 12-hour threshold logs as 0.5.
                LogInfo("Cleaned up {Count} checkpoints older than {Days} days", deletedCount, olderThan.TotalDays);
            }

            return deletedCount;
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to cleanup old checkpoints");
            throw new InvalidOperationException("Failed to cleanup old checkpoints", ex);
        }
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<string>> ListCheckpointsAsync(CancellationToken cancellationToken = default)
    {
        // The Device property throws InvalidOperationException when no context is set. This
        // happens before the try, so that error is not wrapped.
        var device = Device;

        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // Only the current device's checkpoint files are listed, unlike load and delete, which
            // search every device.
            var checkpointFiles = _fileManager.GetAllCheckpointFiles(device.Udid);
            var checkpointIds = new List<string>();

            foreach (var filePath in checkpointFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Read checkpoint file and extract checkpoint ID using file manager
                    var jsonContent = await _fileManager.ReadCheckpointAsync(filePath);
                    var jsonOptions = new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    };
                    // IDs are read from the JSON content, not from file names as in
                    // FindCheckpointPath. A file whose JSON has no CheckpointId is skipped
                    // silently.
                    var state = System.Text.Json.JsonSerializer.Deserialize<ExtractionState>(jsonContent, jsonOptions);

                    if (state != null && !string.IsNullOrWhiteSpace(state.CheckpointId))
                    {
                        checkpointIds.Add(state.CheckpointId);
                    }
                }
                catch (Exception ex)
                {
                    LogException(ex, "Failed to read checkpoint file {FilePath}, skipping", filePath);
                    // Continue with next file
                }
            }

            // The list is wrapped read-only. An empty list means either no files or no readable
            // ones.
            return checkpointIds.AsReadOnly();
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to list checkpoints for device {DeviceUdid}", device.Udid);
            throw new InvalidOperationException($"Failed to list checkpoints for device {device.Udid}", ex);
        }
    }

    /// <summary>
    /// Finds the full path to a checkpoint by its checkpoint ID
    /// </summary>
    /// <param name="checkpointId">Checkpoint identifier</param>
    /// <returns>Full path to checkpoint file, or null if not found</returns>
    private string? FindCheckpointPath(string checkpointId)
    {
        try
        {
            // Every lookup rescans all device directories. The cost grows with the total number of
            // checkpoint files, and no result is cached.
            var checkpointFiles = GetAllCheckpointFilesAcrossDevices();
            foreach (var filePath in checkpointFiles)
            {
                // Extract checkpoint ID from filename by removing the last two extensions
                var fileName = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(filePath));
                // Example: a name like abc.x.y becomes abc.x after the first strip and abc after
                // the second. The comparison is ordinal and case-sensitive, and the first match
                // wins.
                if (fileName == checkpointId)
                {
                    return filePath;
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            // Scan errors become null, which LoadCheckpointAsync treats as not found and
            // DeleteCheckpointAsync as nothing to delete.
            LogException(ex, "Failed to find checkpoint path for {CheckpointId}", checkpointId);
            return null;
        }
    }

    /// <summary>
    /// Gets all checkpoint files across all devices
    /// </summary>
    /// <returns>List of checkpoint file paths</returns>
    private List<string> GetAllCheckpointFilesAcrossDevices()
    {
        var checkpointFiles = new List<string>();

        try
        {
            // A backup root that does not exist gives an empty list, not an error.
            var backupRootPath = _devicePathResolver.GetBackupRootPath();
            if (Directory.Exists(backupRootPath))
            {
                // Search all device directories for checkpoint files
                var deviceDirectories = Directory.GetDirectories(backupRootPath);
                foreach (var deviceDir in deviceDirectories)
                {
                    // The directory name is used as the device UDID, and the file manager resolves
                    // its own checkpoint path from it.
                    var deviceUdid = Path.GetFileName(deviceDir);
                    try
                    {
                        var deviceCheckpoints = _fileManager.GetAllCheckpointFiles(deviceUdid);
                        checkpointFiles.AddRange(deviceCheckpoints);
                    }
                    catch (Exception ex)
                    {
                        // A directory that fails to scan is skipped, so results from the other
                        // devices are still returned.
                        LogException(ex, "Failed to scan checkpoints for device {Udid}", deviceUdid);
                        // Continue scanning other devices
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to get all checkpoint files across devices");
        }

        // This may be a partial list when scanning failed partway through, because the outer catch
        // only logs.
        return checkpointFiles;
    }
}
