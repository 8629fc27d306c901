namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
///     Runs a backup against a device up to a threshold and reports the result.
/// </summary>
public interface IBackupProbe
{
    /// <summary>
    /// Drives the backup only until the threshold the result records, never to completion.
    /// </summary>
    Task<BackupProbeResult> RunBackupToThresholdAsync(
        string udid,
        BackupProbeTransport transport,
        CancellationToken cancellationToken);
}
