using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Core.Models;

/// <summary>
/// One progress update for a device's backup, sent to clients while it runs.
/// </summary>
public class BackupProgress
{
    public required Device Device { get; set; }

    public DeviceState State { get; set; }

    public double PercentComplete { get; set; }

    public string? CurrentFile { get; set; }

    public long BytesProcessed { get; set; }

    public long TotalBytes { get; set; }

    /// <summary>
    /// Marks whether the figures cover the whole backup rather than the current file or step.
    /// </summary>
    public bool IsOverallProgress { get; set; }

    public string? OperationType { get; set; }

    // UTC moment the current state was entered. Clients compute elapsed locally with
    // `DateTime.UtcNow - StateEntryTime.Value` instead of trusting (Now - elapsed).
    public DateTime? StateEntryTime { get; set; }

    // Retained for backwards-compat; clients should prefer StateEntryTime above.
    [Obsolete("Use StateEntryTime for client-side elapsed time calculation")]
    public TimeSpan ElapsedTime { get; set; }

    public TimeSpan? EstimatedTimeRemaining { get; set; }

    /// <summary>
    /// When true, this event should be broadcast rather than coalesced with other progress events.
    /// </summary>
    public bool ForceBroadcast { get; set; }
}
