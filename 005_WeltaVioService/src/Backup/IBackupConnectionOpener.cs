using Netimobiledevice.Lockdown;

namespace WeltaVio.Service.Backup;

/// <summary>
/// The shared backup-session connection opener. Returns a <see cref="LockdownClient"/> for a backup
/// session and answers the backup-start and encryption checks for it.
/// </summary>
public interface IBackupConnectionOpener
{
    /// <summary>
    /// Ownership of the returned client passes to the caller.
    /// </summary>
    Task<LockdownClient> OpenForBackupAsync(string udid, CancellationToken cancellationToken);

    bool CanStartBackup(string udid, LockdownClient lockdown);

    bool IsBackupEncryptionEnabled(string udid, LockdownServiceProvider lockdown);
}
