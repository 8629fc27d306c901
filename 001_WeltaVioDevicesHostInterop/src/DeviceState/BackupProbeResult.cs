namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
/// The result of one <see cref="IWifiBackupProbe"/> round: the probed device, the transport the
/// round used, the classified <see cref="BackupProbeOutcome"/>, a human-readable <c>Detail</c>
/// naming the mechanism, and the round's elapsed time.
/// </summary>
public sealed record BackupProbeResult(
    string Udid,
    BackupProbeTransport Transport,
    BackupProbeOutcome Outcome,
    string Detail,
    TimeSpan Elapsed);
