using System;
using System.IO;
using System.Threading.Tasks;
using WeltaVio.Core.Infrastructure;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;

namespace WeltaVio.Core.Services;

/// <summary>
/// Centralized checkpoint file management service.
/// Owns all checkpoint file operations for progressive extraction state persistence.
///
/// Responsibilities:
/// - Checkpoint file path resolution and validation
/// - Checkpoint directory creation
/// - Transparent checkpoint file I/O operations
///
/// DEPENDENCY GRAPH:
/// ┌─────────────────────────────┐
/// │ CheckpointFileManager       │
/// └──────────┬──────────────────┘
///            │
///            ├─→ IDevicePathResolver (for backup directory paths)
///            └─→ ILogger
/// </summary>
public class CheckpointFileManager
{
    private const string CheckpointFileExtension = ".checkpoint.json";
    private const int MaxCheckpointIdLength = 255;
    private const string CheckpointSubdirectory = "checkpoints";

    private readonly ILogger<CheckpointFileManager> _logger;
    private readonly IDevicePathResolver _devicePathResolver;

    /// <summary>
    /// Initializes a new instance of CheckpointFileManager.
    /// </summary>
    /// <param name="logger">Logger for checkpoint operations.</param>
    /// <param name="devicePathResolver">Path resolver for backup directory location.</param>
    /// <exception cref="ArgumentNullException">Thrown if any dependency is null.</exception>
    public CheckpointFileManager(
        ILogger<CheckpointFileManager> logger,
        IDevicePathResolver devicePathResolver)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _devicePathResolver = devicePathResolver ?? throw new ArgumentNullException(nameof(devicePathResolver));
    }

    /// <summary>
    /// Gets the checkpoint directory path for the specified device.
    /// </summary>
    /// <param name="udid">Device UDID.</param>
    /// <returns>Path to the checkpoint directory.</returns>
    public string GetCheckpointDirectory(string udid)
    {
        var deviceBackupPath = _devicePathResolver.GetDeviceBackupDirectory(udid);
        return Path.Combine(deviceBackupPath, CheckpointSubdirectory);
    }

    /// <summary>
    /// Gets the checkpoint file path for the specified device and checkpoint ID.
    /// Ensures directory exists before returning path.
    /// </summary>
    /// <param name="udid">Device UDID.</param>
    /// <param name="checkpointId">Checkpoint identifier; invalid file name characters are replaced.</param>
    /// <returns>Full path to the checkpoint file.</returns>
    public string GetCheckpointFilePath(string udid, string checkpointId)
    {
        // Sanitizing runs first so the file name never carries a separator or other invalid
        // character that could leave the checkpoint directory.
        var sanitizedId = SanitizeCheckpointId(checkpointId);
        var checkpointDir = GetCheckpointDirectory(udid);

        // The directory is created as a side effect of asking for a path, so a caller can write to
        // the result directly.
        EnsureCheckpointDirectoryExists(checkpointDir);

        return Path.Combine(checkpointDir, sanitizedId + CheckpointFileExtension);
    }

    /// <summary>
    /// Gets all checkpoint files for a device.
    /// </summary>
    /// <param name="udid">Device UDID.</param>
    /// <returns>Array of checkpoint file paths.</returns>
    public string[] GetAllCheckpointFiles(string udid)
    {
        var checkpointDir = GetCheckpointDirectory(udid);

        // With no directory, an empty array is returned instead of letting Directory.GetFiles
        // throw for a device that never checkpointed.
        if (!Directory.Exists(checkpointDir))
        {
            return Array.Empty<string>();
        }

        return Directory.GetFiles(checkpointDir, "*" + CheckpointFileExtension);
    }

    /// <summary>
    /// Writes checkpoint content to the specified file path.
    /// Creates the checkpoint directory if it doesn't exist.
    /// </summary>
    /// <param name="filePath">Full path to write checkpoint file.</param>
    /// <param name="content">JSON content to write.</param>
    /// <returns>Async task.</returns>
    public async Task WriteCheckpointAsync(string filePath, string content)
    {
        var directory = Path.GetDirectoryName(filePath);

        // A path with no directory part, such as a bare file name, skips creation and writes
        // relative to the current directory.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.WriteAllTextAsync(filePath, content);
    }

    /// <summary>
    /// Reads checkpoint content from the specified file path.
    /// </summary>
    /// <param name="filePath">Full path to read checkpoint file from.</param>
    /// <returns>JSON content from file.</returns>
    /// <exception cref="FileNotFoundException">Thrown if checkpoint file doesn't exist.</exception>
    public async Task<string> ReadCheckpointAsync(string filePath)
    {
        return await File.ReadAllTextAsync(filePath);
    }

    /// <summary>
    /// Checks if a checkpoint file exists at the specified path.
    /// </summary>
    /// <param name="filePath">Full path to checkpoint file.</param>
    /// <returns>True if file exists, false otherwise.</returns>
    public bool CheckpointExists(string filePath)
    {
        return File.Exists(filePath);
    }

    /// <summary>
    /// Deletes a checkpoint file at the specified path.
    /// </summary>
    /// <param name="filePath">Full path to checkpoint file to delete.</param>
    /// <returns>Async task.</returns>
    public async Task DeleteCheckpointAsync(string filePath)
    {
        // File.Delete does not throw when the file is already gone, so deleting twice is harmless.
        await Task.Run(() => File.Delete(filePath));
    }

    /// <summary>
    /// Gets information about a checkpoint file.
    /// </summary>
    /// <param name="filePath">Full path to checkpoint file.</param>
    /// <returns>FileInfo object with file metadata.</returns>
    public FileInfo GetFileInfo(string filePath)
    {
        return new FileInfo(filePath);
    }

    /// <summary>
    /// Validates that checkpoint ID doesn't exceed maximum length.
    /// </summary>
    /// <param name="checkpointId">Checkpoint identifier to validate.</param>
    /// <exception cref="ArgumentException">Thrown if checkpoint ID exceeds maximum length.</exception>
    public static void ValidateCheckpointIdLength(string checkpointId)
    {
        // Only length is checked here; content is handled separately by SanitizeCheckpointId. Null
        // input throws NullReferenceException.
        if (checkpointId.Length > MaxCheckpointIdLength)
        {
            throw new ArgumentException($"CheckpointId cannot exceed {MaxCheckpointIdLength} characters", nameof(checkpointId));
        }
    }

    private void EnsureCheckpointDirectoryExists(string checkpointDirectory)
    {
        try
        {
            if (!Directory.Exists(checkpointDirectory))
            {
                Directory.CreateDirectory(checkpointDirectory);
                _logger.LogInformation("Created checkpoint directory at {Path}", checkpointDirectory);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create checkpoint directory at {Path}", checkpointDirectory);
            // Creation failures are logged and rewrapped as InvalidOperationException, so callers
            // see one exception type with the path in its message.
            throw new InvalidOperationException("Failed to create checkpoint directory at " + checkpointDirectory, ex);
        }
    }

    /// <summary>
    /// Runs of invalid characters collapse into one underscore, and leading or trailing ones are
    /// dropped, e.g. "a:/b" becomes "a_b". An id made only of invalid characters yields an empty
    /// name, leaving just ".checkpoint.json".
    /// </summary>
    private static string SanitizeCheckpointId(string checkpointId)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        return string.Join("_", checkpointId.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
    }
}
