namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Identity hydration for resume paths that have no live backup output, read from the on-disk <c>Info.plist</c>.
/// </summary>
public interface IBackupInfoPlistReader
{
    /// <summary>
    /// Reads the identity fields in a single pass over <c>Info.plist</c>; <c>null</c> fields mean absent or unparseable.
    /// </summary>
    BackupDeviceIdentity TryRead(string backupDirectory);
}
