namespace WeltaVio.Core.Diagnostics;

/// <summary>
/// One aggregate slow-query occurrence count for the diagnostics package. It carries a query name and counters
/// only, never SQL text, parameters or row values.
/// </summary>
/// <param name="QueryName">The host-assigned query label.</param>
/// <param name="DurationMs">The query's elapsed time in milliseconds.</param>
/// <param name="Occurrences">How many slow-query occurrences this record counts.</param>
public sealed record SlowQueryOccurrence(string QueryName, long DurationMs, int Occurrences);

/// <summary>
/// One aggregate phase-duration span for the diagnostics package: a phase name, a UTC window and a visit count.
/// </summary>
/// <param name="PhaseName">The host-assigned phase name.</param>
/// <param name="StartedUtc">The window's opening instant in UTC.</param>
/// <param name="EndedUtc">The window's closing instant in UTC.</param>
/// <param name="Visits">How many visits this record counts.</param>
public sealed record PhaseSpanRecord(string PhaseName, DateTime StartedUtc, DateTime EndedUtc, long Visits);

/// <summary>
/// Optional run-lifecycle totals for the diagnostics package. All instants are UTC; a host without a run history
/// leaves every value at its default.
/// </summary>
/// <example>
/// <code>
/// DiagnosticsHarvestInput input = new()
/// {
///     Summary = summary,
///     RunFacts = new BackupRunFacts
///     {
///         StartedUtc = runStartedUtc,
///         EndedUtc = runEndedUtc,
///         BytesReceived = verifiedComponentBytes,
///         FilesReceived = verifiedFileCount,
///     },
/// };
/// </code>
/// </example>
public sealed record BackupRunFacts
{
    /// <summary>When the run began; <see langword="null"/> when unknown to the host.</summary>
    public DateTime? StartedUtc { get; init; }

    /// <summary>The run's closing instant; <see langword="null"/> while open or unknown.</summary>
    public DateTime? EndedUtc { get; init; }

    /// <summary>Total verified bytes the run recorded.</summary>
    public long BytesReceived { get; init; }

    /// <summary>How many files the run received and verified.</summary>
    public long FilesReceived { get; init; }

    /// <summary>Network byte total received during the run.</summary>
    public long WireBytesReceived { get; init; }

    /// <summary>Network byte total sent during the run.</summary>
    public long WireBytesWritten { get; init; }

    /// <summary>Network file total received during the run.</summary>
    public long WireFilesReceived { get; init; }

    /// <summary>Whether this run was a full backup; <see langword="null"/> when the host has no such reading.</summary>
    public bool? IsFullBackup { get; init; }
}

/// <summary>
/// Optional diagnostics evidence a host harvests for the diagnostics package. Every group except
/// <see cref="Summary"/> is optional and defaults to empty, so a caller that harvests none of them is unaffected.
/// </summary>
public sealed record DiagnosticsHarvestInput
{
    /// <summary>The post-extraction summary counters.</summary>
    public required ExtractionDiagnosticsInput Summary { get; init; }

    /// <summary>The environment snapshot, rendered through <see cref="DatabaseEnvironmentReport"/> when set.</summary>
    public DatabaseEnvironmentSnapshot? Environment { get; init; }

    /// <summary>Aggregate slow-query occurrence counts. Empty by default.</summary>
    public IReadOnlyList<SlowQueryOccurrence> SlowQueries { get; init; } = Array.Empty<SlowQueryOccurrence>();

    /// <summary>Aggregate per-phase row counters, already reduced by the host. Empty by default.</summary>
    public IReadOnlyList<ExtractionPhaseTiming> PhaseRowCounts { get; init; } = Array.Empty<ExtractionPhaseTiming>();

    /// <summary>Aggregate phase-duration spans. Empty by default.</summary>
    public IReadOnlyList<PhaseSpanRecord> PhaseSpans { get; init; } = Array.Empty<PhaseSpanRecord>();

    /// <summary>Optional run-lifecycle totals.</summary>
    public BackupRunFacts RunFacts { get; init; } = new();
}
