using WeltaVio.Core.Attributes;
namespace WeltaVio.Core.Interfaces;

/// <summary>
/// Resolves on-disk paths for backups, databases, reports, and logs scoped to a device or user UDID.
/// </summary>
public interface IDevicePathResolver
{
    /// <summary>
    /// Returns the per-device backup directory under the service backup root.
    /// </summary>
    [LogException]
    string GetBackupPath(string udid);

    /// <summary>
    /// Returns the per-device SQLite database file path.
    /// </summary>
    [LogException]
    string GetDatabasePath(string udid);

    /// <summary>
    /// Returns the per-device reports directory path.
    /// </summary>
    [LogException]
    string GetReportsPath(string udid);

    /// <summary>
    /// Returns the service log directory path.
    /// </summary>
    [LogException]
    string GetLogPath();

    /// <summary>
    /// Returns the configured backup root directory.
    /// </summary>
    string GetBackupRootPath();

    /// <summary>
    /// Returns the per-device backup directory without provisioning (no side effects).
    /// </summary>
    string GetDeviceBackupDirectory(string udid);

    /// <summary>
    /// Returns the configured root directory for per-device databases.
    /// </summary>
    string GetDatabaseRootPath();

    /// <summary>
    /// Returns the per-device attachments directory path.
    /// </summary>
    [LogException]
    string GetAttachmentsPath(string udid);

    /// <summary>
    /// Returns the per-device redaction database file path.
    /// </summary>
    [LogException]
    string GetRedactionDatabasePath(string udid);
}
