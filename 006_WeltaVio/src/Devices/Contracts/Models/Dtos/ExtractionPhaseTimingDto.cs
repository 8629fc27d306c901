namespace WeltaVio.Devices.Contracts.Models.Dtos;

/// <summary>
/// Timing data for one extraction phase.
/// </summary>
public class ExtractionPhaseTimingDto
{
    /// <summary>
    /// Phase name.
    /// </summary>
    public string PhaseName { get; set; } = string.Empty;

    /// <summary>
    /// How many times this phase has been visited during the run. 1 by default for a
    /// phase visited exactly once; greater only for a phase deliberately revisited.
    /// </summary>
    public long VisitCount { get; set; } = 1;

    /// <summary>
    /// Duration in seconds.
    /// </summary>
    public long DurationSeconds { get; set; }

    /// <summary>
    /// Rows processed.
    /// </summary>
    public long? RowsProcessed { get; set; }

    /// <summary>
    /// Start time for this run.
    /// </summary>
    public DateTime? StartedAtUtc { get; set; }

    /// <summary>
    /// End time for this run.
    /// </summary>
    public DateTime? EndedAtUtc { get; set; }
}
