namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
///     How far a backup probe got before it stopped.
/// </summary>
public enum BackupProbeOutcome
{
    /// <summary>
    /// Stages are numbered in the order a probe advances; later values mean it stopped further
    /// along.
    /// </summary>
    ReachedPasscodePrompt = 0,
    RealTransferStarted = 1,
    VersionExchangeFin = 2,
    ConnectionFailed = 3,
    Faulted = 4,
    /// <summary>The backup returned without reaching the passcode prompt or a transfer.</summary>
    UnexpectedResult = 5,
}
