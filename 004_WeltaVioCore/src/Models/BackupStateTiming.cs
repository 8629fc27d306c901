using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Core.Models;

/// <summary>
/// Timing row for one visit of a backup state.
/// </summary>
public sealed class BackupStateTiming
{
    /// <summary>
    /// Timing rows for one run share this id; it matches BackupHistoryEntry.BackupId.
    /// </summary>
    public required string BackupId { get; init; }

    /// <summary>
    /// Name of the state, stored as a string rather than a numeric enum value.
    /// </summary>
    public required string StateName { get; init; }

    public required string OperationKind { get; init; }

    /// <summary>
    /// Measured wall-clock duration in whole seconds.
    /// </summary>
    public required long DurationSeconds { get; init; }

    /// <summary>
    /// Rows processed during this visit.
    /// </summary>
    public long? RowsProcessed { get; init; }

    public DateTime? StartedAtUtc { get; init; }

    public DateTime? EndedAtUtc { get; init; }

    public required DeviceTransport Medium { get; init; }

    public required BackupType BackupType { get; init; }

    /// <summary>
    /// How many times this state was visited within the run.
    /// </summary>
    public long VisitCount { get; init; } = 1;
}
