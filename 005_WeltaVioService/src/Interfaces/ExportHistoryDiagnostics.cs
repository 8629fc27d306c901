namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Identity extracted from one local backup.
/// </summary>
public sealed record BackupDeviceIdentity(string? DeviceName, string? ProductType, string? ProductVersion);

/// <summary>
/// Average duration of one (state, operation) pairing.
/// </summary>
public sealed class StateTimingAverage
{
    /// <summary>
    /// Each instance covers one pairing of state and operation; SampleCount tells how many
    /// durations went into the average.
    /// </summary>
    public required string StateName { get; init; }
    public required string OperationKind { get; init; }
    public required double AverageDurationSeconds { get; init; }
    public required int SampleCount { get; init; }
}
