using System;
using System.IO;
using WeltaVio.Core.Infrastructure;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Attributes;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using Shared.Environment;

namespace WeltaVio.Core.Services;

/// <summary>
/// Service for resolving device-specific storage paths across the WeltaVio application.
/// Implements all path resolution logic for Backup, Database, Reports, and Logs directories,
/// with enforcement of device folder isolation requirements.
/// </summary>
public class DevicePathResolver : IDevicePathResolver
{
    private const string DefaultStorageRoot = "WeltaVio";
    private const string DefaultBackupSubdir = "Backups";
    private const string DefaultDatabaseSubdir = "Databases";
    private const string DefaultReportsSubdir = "Reports";
    private const string DefaultLogsSubdir = "Logs";
    private const string DefaultAttachmentsSubdir = "Attachments";

    private readonly ILogger<DevicePathResolver> _logger;
    private readonly StorageConfiguration _storageConfig;

    /// <summary>
    /// Initializes a new instance of the DevicePathResolver class.
    /// </summary>
    /// <param name="logger">Logger for recording path resolution operations.</param>
    /// <param name="storageConfig">Storage configuration containing custom or empty path settings.</param>
    /// <exception cref="ArgumentNullException">Thrown if logger or storageConfig is null.</exception>
    public DevicePathResolver(ILogger<DevicePathResolver> logger, StorageConfiguration storageConfig)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _storageConfig = storageConfig ?? throw new ArgumentNullException(nameof(storageConfig));
    }

    /// <summary>
    /// Resolves the backup directory path for a specific device.
    /// Creates the directory if it does not exist.
    /// </summary>
    /// <param name="udid">The device UDID (Unique Device Identifier).</param>
    /// <returns>The full path to the device backup directory.</returns>
    /// <exception cref="ArgumentException">Thrown if udid is null, empty, or contains path traversal attempts.</exception>
    /// <exception cref="System.IO.IOException">Thrown if directory creation fails.</exception>
#pragma warning disable CA2208
    [LogException]
    public string GetBackupPath(string udid)
    {
        // This call validates the UDID first and throws before any directory is created.
        var deviceBackupsPath = GetDeviceBackupDirectory(udid);
        // The root must go through OwningRoot with the same UDID as the device path, or the bounds
        // check below would compare a demo device path against the live root.
        var backupRootPath = OwningRoot(GetBackupRootPath(), udid);

        try
        {
            // The root is created before the device folder so each failure is logged with the
            // level that failed.
            Directory.CreateDirectory(backupRootPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, @"Failed to create backup root directory at path: {BackupRoot}", backupRootPath);
            throw;
        }

        try
        {
            Directory.CreateDirectory(deviceBackupsPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex, @"Failed to create backup directory at path: {BackupPath}", deviceBackupsPath);
            throw;
        }

        // Bounds are checked after creation on fully normalized paths, so a folder may already
        // exist when this check throws.
        VerifyPathWithinBounds(deviceBackupsPath, backupRootPath);
        return deviceBackupsPath;
    }
#pragma warning restore CA2208

    /// <summary>
    /// Resolves the database directory path for a specific device.
    /// Creates the directory if it does not exist.
    /// Returns path to the SQLite database file.
    /// </summary>
    /// <param name="udid">The device UDID (Unique Device Identifier).</param>
    /// <returns>The full path to the device database file (weltavio.db in device directory).</returns>
    /// <exception cref="ArgumentException">Thrown if udid is null, empty, or contains path traversal attempts.</exception>
    /// <exception cref="System.IO.IOException">Thrown if directory creation fails.</exception>
#pragma warning disable CA2208
    [LogException]
    public string GetDatabasePath(string udid)
    {
        ValidateUdid(udid);

        // Validation runs before this line, so OwningRoot never sees a bad UDID.
        var databaseRootPath = OwningRoot(GetDatabaseRootPath(), udid);

        try
        {
            Directory.CreateDirectory(databaseRootPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, @"Failed to create database root directory at path: {DatabaseRoot}", databaseRootPath);
            throw;
        }

        var deviceDatabaseDir = Path.Combine(databaseRootPath, udid);

        try
        {
            Directory.CreateDirectory(deviceDatabaseDir);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex, @"Failed to create database directory at path: {DatabaseDir}", deviceDatabaseDir);
            throw;
        }

        VerifyPathWithinBounds(deviceDatabaseDir, databaseRootPath);
        // The database is a file inside the per-device folder, not the folder itself; callers get
        // the .db path.
        return Path.Combine(deviceDatabaseDir, @"weltavio.db");
    }
#pragma warning restore CA2208

    /// <inheritdoc />
    [LogException]
#pragma warning disable CA2208
    public string GetRedactionDatabasePath(string udid)
    {
        // Reusing GetDatabasePath creates the folders and keeps redactions.db next to
        // weltavio.db under the same owning root.
        var databasePath = GetDatabasePath(udid);
        return Path.Combine(
            Path.GetDirectoryName(databasePath)
            ?? throw new InvalidOperationException($"GetDatabasePath returned a path without a directory component: {databasePath}"),
            @"redactions.db");
    }
#pragma warning restore CA2208

    /// <summary>
    /// Resolves the reports directory path for a specific device.
    /// Creates the directory if it does not exist. Used for PDF exports and forensic reports.
    /// </summary>
    /// <param name="udid">The device UDID (Unique Device Identifier).</param>
    /// <returns>The full path to the device reports directory.</returns>
    /// <exception cref="ArgumentException">Thrown if udid is null, empty, or contains path traversal attempts.</exception>
    /// <exception cref="System.IO.IOException">Thrown if directory creation fails.</exception>
#pragma warning disable CA2208
    [LogException]
    public string GetReportsPath(string udid)
    {
        ValidateUdid(udid);

        var reportsRootPath = OwningRoot(GetReportsRootPath(), udid);

        try
        {
            Directory.CreateDirectory(reportsRootPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, @"Failed to create reports root directory at path: {ReportsRoot}", reportsRootPath);
            throw;
        }

        var deviceReportsDir = Path.Combine(reportsRootPath, udid);

        try
        {
            Directory.CreateDirectory(deviceReportsDir);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, @"Failed to create reports directory at path: {ReportsPath}", deviceReportsDir);
            throw;
        }

        VerifyPathWithinBounds(deviceReportsDir, reportsRootPath);
        return deviceReportsDir;
    }
#pragma warning restore CA2208

    /// <summary>
    /// Resolves the attachments directory path for a specific device.
    /// Creates the directory if it does not exist. Used for image attachments from iTunes backups.
    /// </summary>
    /// <param name="udid">The device UDID (Unique Device Identifier).</param>
    /// <returns>The full path to the device attachments directory.</returns>
    /// <exception cref="ArgumentException">Thrown if udid is null, empty, or contains path traversal attempts.</exception>
    /// <exception cref="System.IO.IOException">Thrown if directory creation fails.</exception>
#pragma warning disable CA2208
    [LogException]
    public string GetAttachmentsPath(string udid)
    {
        ValidateUdid(udid);

        var attachmentsRootPath = OwningRoot(GetAttachmentsRootPath(), udid);

        try
        {
            Directory.CreateDirectory(attachmentsRootPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, @"Failed to create attachments root directory at path: {AttachmentsRoot}", attachmentsRootPath);
            throw;
        }

        var deviceAttachmentsDir = Path.Combine(attachmentsRootPath, udid);

        try
        {
            Directory.CreateDirectory(deviceAttachmentsDir);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, @"Failed to create attachments directory at path: {AttachmentsPath}", deviceAttachmentsDir);
            throw;
        }

        VerifyPathWithinBounds(deviceAttachmentsDir, attachmentsRootPath);
        return deviceAttachmentsDir;
    }
#pragma warning restore CA2208

    /// <summary>
    /// Resolves the logs directory path.
    /// Logs are NOT device-specific and are shared across all device extractions.
    /// Creates the directory if it does not exist.
    /// </summary>
    /// <returns>The full path to the logs directory.</returns>
    /// <exception cref="System.IO.IOException">Thrown if directory creation fails.</exception>

    [LogException]
    public string GetLogPath()
    {
        // Logs use the configured path with no UDID and no OwningRoot, so demo and live devices
        // share one log folder.
        var logsPath = ResolveConfiguredPath(_storageConfig.Logs, DefaultLogsSubdir);

        try
        {
            Directory.CreateDirectory(logsPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, @"Failed to create log directory at path: {LogPath}", logsPath);
            throw;
        }

        return logsPath;
    }

    public string GetBackupRootPath() => ResolveConfiguredPath(_storageConfig.Backups, DefaultBackupSubdir);

    /// <summary>
    /// This builds the path without creating anything, unlike GetBackupPath; the probe and
    /// checkpoint code rely on it for read-only lookups.
    /// </summary>
    public string GetDeviceBackupDirectory(string udid)
    {
        ValidateUdid(udid);
        return Path.Combine(OwningRoot(GetBackupRootPath(), udid), udid);
    }

    public string GetDatabaseRootPath() => ResolveConfiguredPath(_storageConfig.Databases, DefaultDatabaseSubdir);

    private string GetReportsRootPath() => ResolveConfiguredPath(_storageConfig.Reports, DefaultReportsSubdir);

    private string GetAttachmentsRootPath() => ResolveConfiguredPath(_storageConfig.Attachments, DefaultAttachmentsSubdir);

    /// <summary>
    /// A blank or whitespace setting falls back to the default subfolder under the app data
    /// location; otherwise the setting is expanded through EnvironmentalTruth.
    /// </summary>
    private static string ResolveConfiguredPath(string configuredPath, string defaultSubdirectory)
        => string.IsNullOrWhiteSpace(configuredPath)
            ? WeltaVioPaths.DataFile(defaultSubdirectory)
            : EnvironmentalTruth.Expand(configuredPath);

    // The single ownership choke point. A demo UDID at a platform root gets an environment-subdivided root,
    // so its writes do not land in a live device's storage. Workspace-derived roots are already owned and
    // stay unchanged, as does every live device.
    private static string OwningRoot(string surfaceRoot, string udid)
        => DemoDevice.Is(udid) && !StorageRootOverride.IsWorkspaceDerived(surfaceRoot)
            ? Subdivided(Path.TrimEndingDirectorySeparator(surfaceRoot))
            : surfaceRoot;

    /// <summary>
    /// The trailing separator is trimmed before this call, so GetDirectoryName gives the real
    /// parent and GetFileName the last segment rather than an empty string.
    /// </summary>
    private static string Subdivided(string surfaceRoot)
    {
        var parent = Path.GetDirectoryName(surfaceRoot);
        // A root with no parent above it is mapped to its environment root as a whole.
        return parent is null or { Length: 0 }
            ? EnvironmentalTruth.RootFor(surfaceRoot)
            : Path.Combine(EnvironmentalTruth.RootFor(parent), Path.GetFileName(surfaceRoot));
    }

    /// <summary>
    /// Validates a UDID string for security and correctness.
    /// Prevents path traversal attacks and ensures valid character set.
    /// </summary>
    /// <param name="udid">The UDID to validate.</param>
    /// <exception cref="ArgumentException">Thrown if UDID is invalid.</exception>
    private static void ValidateUdid(string udid)
    {
        if (string.IsNullOrWhiteSpace(udid))
        {
            throw new ArgumentException(@"UDID cannot be null, empty, or whitespace.", nameof(udid));
        }

        // Check for illegal path characters
        var invalidChars = Path.GetInvalidFileNameChars();
        // Invalid file-name characters already cover the separators on most platforms; the
        // explicit check below still catches "..", which is made of legal characters.
        if (udid.IndexOfAny(invalidChars) >= 0)
        {
            throw new ArgumentException(@"UDID contains invalid characters: " + udid, nameof(udid));
        }

        // Check for directory traversal patterns
        if (udid.Contains("..") || udid.Contains("/") || udid.Contains("\\"))
        {
            throw new ArgumentException("UDID cannot contain directory traversal characters: " + udid, nameof(udid));
        }
    }

    /// <summary>
    /// Verifies that a resolved path does not escape the expected parent directory.
    /// Implements defense-in-depth against path traversal attacks.
    /// </summary>
    /// <param name="resolvedPath">The path to verify.</param>
    /// <param name="allowedBasePath">The base path that resolvedPath must remain within.</param>
    /// <exception cref="InvalidOperationException">Thrown if path traversal is detected.</exception>
    private static void VerifyPathWithinBounds(string resolvedPath, string allowedBasePath)
    {
        var normalizedBase = Path.GetFullPath(allowedBasePath);
        var normalizedResolved = Path.GetFullPath(resolvedPath);

        // This is a plain prefix test, ignoring case, on normalized paths.
        if (!normalizedResolved.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $@"Path traversal detected: resolved path '{normalizedResolved}' " +
                           $"is outside allowed directory '{normalizedBase}'");
        }
    }
}
