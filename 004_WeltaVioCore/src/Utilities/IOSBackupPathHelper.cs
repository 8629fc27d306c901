namespace WeltaVio.Core.Utilities;

/// <summary>
/// Non-encrypted iPhone backup files (for example -wal/-shm companions of a copied messages
/// SQLite file) live at {backup-root}\{hash[:2]}\{hash}. This is not the {hash}.mdbackup
/// encrypted-per-file layout.
/// </summary>
public static class IOSBackupPathHelper
{
    public static string GetIOSBackupFilePath(
        string backupPath,
        string fileHash)
    {
        // The hash is checked before the path, so when both are bad the hash error is the one
        // reported. Two characters are needed for the subdirectory name.
        if (string.IsNullOrEmpty(fileHash) || fileHash.Length < 2)
        {
            throw new ArgumentException(
                "File hash must be at least 2 characters",
                nameof(fileHash));
        }

        if (string.IsNullOrEmpty(backupPath))
        {
            throw new ArgumentException(
                "Backup path cannot be null or empty",
                nameof(backupPath));
        }

        // Example: hash "ab12cd" resolves to {backupPath}/ab/ab12cd, using the platform's
        // separator.
        var subdirectory = fileHash.Substring(0, 2);
        return Path.Combine(backupPath, subdirectory, fileHash);
    }
}
