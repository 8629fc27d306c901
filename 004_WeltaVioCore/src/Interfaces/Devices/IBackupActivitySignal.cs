namespace WeltaVio.Core.Interfaces.Devices;

/// <summary>
/// Signalling half of the backup-activity status signal. The backup module tells the
/// device-state host a backup subprocess for a device is or is no longer running.
/// </summary>
public interface IBackupActivitySignal
{
    /// <summary>A backup subprocess for the device has started.</summary>
    void NotifyBackupStarted(string udid);

    /// <summary>A backup subprocess for the device has ended (clean, cancelled, or failed).</summary>
    void NotifyBackupEnded(string udid);

    /// <summary>Whether the signal currently holds a device as in flight.</summary>
    bool IsBackupInFlight(string udid);
}
