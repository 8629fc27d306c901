namespace WeltaVio.Core.Interfaces.Devices;

/// <summary>
/// Consuming half of the backup-success authority: backup reports a completed backup for a device.
/// </summary>
public interface IDeviceStateBackupSignal
{
    /// <summary>
    /// Reports one completed backup for the device.
    /// </summary>
    void NotifyBackupCompleted(string udid);
}
