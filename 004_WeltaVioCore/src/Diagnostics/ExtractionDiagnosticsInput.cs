/*
 * Holds the facts and timings an extraction diagnostics report renders; the harvest report renders
 * a copy with backup and sub-phase timings emptied, then appends those itself, longest first.
 */
namespace WeltaVio.Core.Diagnostics;

/// <summary>
/// Also carries per-stage row counts, where DurationSeconds holds a row count rather than seconds.
/// </summary>
public sealed record ExtractionPhaseTiming(string PhaseName, long DurationSeconds);

public sealed record ExtractionDiagnosticsInput
{
    public required string AppVersion { get; init; }

    public string? ServiceVersion { get; init; }

    public required string StorageRootShape { get; init; }

    public long? MessageCount { get; init; }

    public long? ChatCount { get; init; }

    public long? AttachmentCount { get; init; }

    public long DatabaseSizeBytes { get; init; }

    public long TotalRunSeconds { get; init; }

    public IReadOnlyList<ExtractionPhaseTiming> PhaseTimings { get; init; } = [];

    public IReadOnlyList<ExtractionPhaseTiming> SubPhaseTimings { get; init; } = [];

    public IReadOnlyList<ExtractionPhaseTiming> BackupPhaseTimings { get; init; } = [];
}
