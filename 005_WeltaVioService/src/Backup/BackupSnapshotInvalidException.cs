using System;

namespace WeltaVio.Service.Backup;

/// <summary>
/// Thrown when an interrupted backup's on-disk snapshot fails the resume integrity checks and
/// can't be resumed safely. The message tells the user to start a new backup to rebuild the
/// snapshot; <see cref="Reason"/> carries the failed check.
/// </summary>
internal sealed class BackupSnapshotInvalidException : Exception
{
    public BackupSnapshotInvalidException(string reason)
        : base("The interrupted backup's on-disk snapshot failed integrity checks" +
               (string.IsNullOrEmpty(reason) ? string.Empty : $" ({reason})") +
               " and can't be resumed safely. To avoid silently re-transferring the entire " +
               "device, the backup was stopped — start a new backup to rebuild the snapshot.")
    {
        // Reason keeps the raw check text separately, even when it is empty or null.
        Reason = reason;
    }

    public string Reason { get; }
}
