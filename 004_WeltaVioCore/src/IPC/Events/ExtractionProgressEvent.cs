using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Core.IPC.Events;

/// <summary>
/// Event emitted by WeltaVio.Core.Service to report long-running extraction progress.
/// Desktop subscribes to this event to display "Preparing your archive for viewing" progress.
/// </summary>
/// <remarks>
/// Renamed from DecryptionProgressEvent to ExtractionProgressEvent.
/// Services no longer include cryptographic terminology in their contracts.
/// </remarks>
[MessageContract(Version = "2.0.0")]
public class ExtractionProgressEvent : EventBase
{
    /// <summary>
    /// Current state of extraction
    /// Uses stable wire protocol tokens: "started", "analyzing", "extracting", "progress", "completed", "failed"
    /// </summary>
    public string State { get; set; } = string.Empty;

    /// <summary>
    /// Progress percentage (0.0 to 100.0)
    /// </summary>
    public double PercentComplete { get; set; }

    /// <summary>
    /// Operation type indicating what is currently being processed within extraction.
    /// Examples: "Analyzing Messages", "Assembling Media Files", "Processing Contacts"
    /// </summary>
    public string? OperationType { get; set; }

    /// <summary>
    /// Current item being analyzed or assembled
    /// Examples: "SMS database", "message_attachments_000001.data"
    /// </summary>
    public string? CurrentItem { get; set; }

    /// <summary>
    /// Items processed so far
    /// </summary>
    public long ItemsProcessed { get; set; }

    /// <summary>
    /// Total items to process
    /// </summary>
    public long TotalItems { get; set; }

    /// <summary>
    /// Estimated time remaining in seconds.
    /// Null when no estimate is available — the UI shows no estimate then.
    /// </summary>
    public double? EstimatedTimeRemainingSeconds { get; set; }

    /// <summary>
    /// Index of the importer's current atomic extraction state. Numeric-index portion of the
    /// per-phase state machine, distinct from State.
    /// </summary>
    public int CurrentStateIndex { get; set; }

    /// <summary>Total planned atomic extraction states for the active extraction run (0 = no state plan).</summary>
    public int TotalStateCount { get; set; }

    /// <summary>Atomic extraction states completed so far.</summary>
    public int CompletedStateCount { get; set; }

    /// <summary>
    /// Human-readable current-operation label from the atomic state itself. Null outside a state.
    /// </summary>
    public string? CurrentStateLabel { get; set; }
}
