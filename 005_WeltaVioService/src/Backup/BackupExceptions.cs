using Netimobiledevice.DeviceLink;

namespace WeltaVio.Service.Backup;

/// <summary>
/// Classifies <see cref="DeviceLinkException"/> failures seen during a backup by their message.
/// </summary>
public static class BackupConnectionPolicy
{
    /// <summary>
    /// True when <paramref name="ex"/> means the device closed the channel instead of sending the
    /// expected version-exchange reply. Matched by substring of the message.
    /// </summary>
    public static bool IsEmptyReplyFin(DeviceLinkException ex)
    {
        var msg = ex.Message ?? string.Empty;
        // Matching is on message text, case-insensitive, so a change to the library's wording
        // silently turns this false.
        return msg.Contains("size < 3", System.StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("Didn't receive DLMessageVersionExchange", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when <paramref name="ex"/> carries iOS error code 208 — the device requires its
    /// passcode for the backup to continue.
    /// </summary>
    public static bool IsDeviceLocked(DeviceLinkException ex)
    {
        var msg = ex.Message ?? string.Empty;
        // The code is matched as its plist integer element inside the message, not as a parsed
        // value.
        return msg.Contains("<integer>208</integer>", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether a lock/passcode failure should resume on the device's next connect, given whether
    /// real file transfer had started.
    /// </summary>
    public static bool ShouldResumeAfterDeviceLock(bool realTransferStarted)
        => realTransferStarted;

    /// <summary>
    /// Returns true when the snapshot reached its terminal "every expected file written" state,
    /// so the run is reported as completed.
    /// </summary>
    public static bool ShouldTreatAsCompletedAfterFinishedTail(
        bool snapshotReachedFinished,
        DeviceLinkException ex) =>
        snapshotReachedFinished;
}

/// <summary>
/// Thrown when the device declined the backup because its passcode was not entered.
/// </summary>
internal sealed class BackupPasscodeDeclinedException : System.Exception
{
    public BackupPasscodeDeclinedException(DeviceLinkException inner)
        : base("Backup cancelled on the device — enter the passcode to back up.", inner)
    {
    }
}

/// <summary>
/// Thrown when the device has local backup encryption turned on, which WeltaVio can't read.
/// The message tells the user to turn it off on a trusted computer and start the backup again.
/// </summary>
internal sealed class BackupEncryptionEnabledException : System.Exception
{
    internal const string UserMessage =
        "This iPhone has \"Encrypt Local Backup\" turned on, and WeltaVio can't read encrypted " +
        "backups. Open Finder (or iTunes) on a computer this device trusts, select the device, and " +
        "untick \"Encrypt local backup\" — then start the backup again.";

    public BackupEncryptionEnabledException()
        : base(UserMessage)
    {
    }
}
