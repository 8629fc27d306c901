namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Validates that a backup snapshot on disk belongs to the given device.
/// </summary>
public interface ISnapshotValidator
{
    /// <summary>
    /// Checks the snapshot under backupRootPath against udid before it is used.
    /// </summary>
    SnapshotValidationResult Validate(string backupRootPath, string udid);
}
