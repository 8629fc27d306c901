using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Core.IPC.Events;


[MessageContract(Version = "2.0.0")]
public class BackupProgressEvent : EventBase
{
    /// <summary>
    /// Fractional percent of progress, sent as a double.
    /// </summary>
    public double PercentComplete { get; set; }
    public long? TotalBytes { get; set; }
    /// <summary>
    /// Both byte counts are null when the service reports no byte totals.
    /// </summary>
    public long? TransferredBytes { get; set; }

    /// <summary>
    /// Named phase the progress refers to; defaults to empty.
    /// </summary>
    public string Phase { get; set; } = string.Empty;

    /// <summary>
    /// Reported step within the active phase.
    /// </summary>
    public string? CurrentOperation { get; set; }

    // Time remaining estimate; null when no estimate is available.
    public double? EstimatedTimeRemainingSeconds { get; set; }

    // Per-phase state machine (numeric index + label).
    public int CurrentStateIndex { get; set; }
    /// <summary>
    /// The three counters describe one phase; CompletedStateCount should not exceed
    /// TotalStateCount.
    /// </summary>
    public int TotalStateCount { get; set; }
    public int CompletedStateCount { get; set; }
    /// <summary>
    /// Null when no state label is reported.
    /// </summary>
    public string? CurrentStateLabel { get; set; }
}
