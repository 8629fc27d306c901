namespace WeltaVio.Core.Interfaces;

/// <summary>
/// Reports whether a full iOS backup currently exists for a device.
/// </summary>
public interface IBackupPresenceProbe
{
    /// <summary>
    /// Returns true when a full backup currently exists for the device unique identifier.
    /// </summary>
    bool BackupExists(string udid);
}
