namespace WeltaVio.Service.Backup;

/// <summary>
/// Hold means the backup is deferred, not failed.
/// </summary>
public enum BackupReadinessDecision
{
    Proceed,
    Hold,
}

/// <summary>
/// The trigger lets the gate treat user-requested and automatic backups differently.
/// </summary>
public enum BackupTrigger
{
    Explicit,
    Auto,
}

/// <summary>
/// Decides whether a backup for a device may proceed now or must be held.
/// </summary>
public interface IBackupReadinessGate
{
    Task<BackupReadinessDecision> EvaluateAsync(string udid, BackupTrigger trigger, CancellationToken cancellationToken);
}
