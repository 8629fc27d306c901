using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.Interfaces;
using WeltaVio.Devices.Contracts.Models.Dtos;
using WeltaVio.Service.Data;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Assembles the diagnostics harvest for a completed extraction and writes it to the device reports folder.
/// </summary>
public sealed class DiagnosticsHarvestComposer
{
    private readonly IDevicePathResolver pathResolver;
    private readonly ILogger<DiagnosticsHarvestComposer> logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="DiagnosticsHarvestComposer"/> class.
    /// </summary>
    /// <param name="pathResolver">Resolves the paths used to read the database and write the report.</param>
    /// <param name="logger">Logs harvest failures without affecting the extraction.</param>
    public DiagnosticsHarvestComposer(IDevicePathResolver pathResolver, ILogger<DiagnosticsHarvestComposer> logger)
    {
        this.pathResolver = pathResolver;
        this.logger = logger;
    }

    /// <summary>
    /// Builds the diagnostics harvest, writes it to the reports folder, and returns its file name and text.
    /// </summary>
    /// <param name="udid">The device UDID.</param>
    /// <param name="summary">The extraction diagnostics summary.</param>
    /// <param name="timings">The phase timings, for per-phase row counts.</param>
    /// <param name="runFacts">The per-run facts, or <see langword="null"/> when none were recorded.</param>
    /// <param name="cancellationToken">Observes cancellation.</param>
    /// <returns>The harvest file name and its text.</returns>
    public async Task<(string FileName, string Text)> ComposeAsync(
        string udid,
        ExtractionDiagnosticsInput summary,
        ExtractionTimingsDto? timings,
        BackupRunFacts? runFacts = null,
        CancellationToken cancellationToken = default)
    {
        // Validation happens before any capture or write, so a blank UDID or missing summary never
        // touches the disk.
        ArgumentException.ThrowIfNullOrWhiteSpace(udid);
        ArgumentNullException.ThrowIfNull(summary);

        var input = new DiagnosticsHarvestInput
        {
            Summary = summary,
            Environment = await CaptureEnvironmentAsync(udid, cancellationToken),
            PhaseRowCounts = RowCounts(timings),
            PhaseSpans = Spans(timings),
            RunFacts = runFacts,
        };
        var text = DiagnosticsHarvestReport.Build(input);
        // The name is derived from the current UTC time, so two harvests composed at different
        // moments get different names.
        var fileName = DiagnosticsHarvestReport.FileName(DateTime.UtcNow);
        // A failed write is only logged, and the text is still returned so the caller can use it
        // even when nothing reached disk.
        await WriteAsync(udid, fileName, text, cancellationToken);
        return (fileName, text);
    }

    /// <summary>
    /// Builds the per-phase row counts from the extraction timings DTO.
    /// </summary>
    /// <param name="timings">The phase timings, or <see langword="null"/>.</param>
    /// <returns>The per-phase row counts.</returns>
    private static IReadOnlyList<ExtractionPhaseTiming> RowCounts(ExtractionTimingsDto? timings)
    {
        // No timings yields empty lists rather than null, so the report can always iterate them.
        if (timings is null)
        {
            return [];
        }

        // Phases with a null or zero row count are dropped, so a phase that processed no rows does
        // not appear in the row-count list.
        return [.. timings.PhaseTimings
            .Concat(timings.SubPhaseTimings)
            .Where(t => t.RowsProcessed is > 0)
            .Select(t => new ExtractionPhaseTiming(t.PhaseName, t.RowsProcessed!.Value))];
    }

    /// <summary>
    /// Builds the per-phase wall-clock span records from the extraction timings DTO.
    /// </summary>
    /// <param name="timings">The phase timings, or <see langword="null"/>.</param>
    /// <returns>The per-phase span records.</returns>
    private static IReadOnlyList<PhaseSpanRecord> Spans(ExtractionTimingsDto? timings)
    {
        if (timings is null)
        {
            return [];
        }

        // Backup phases are included here but not in the row counts; any phase missing either its
        // start or end time is left out, since a span needs both ends.
        return [.. timings.BackupPhaseTimings
            .Concat(timings.PhaseTimings)
            .Concat(timings.SubPhaseTimings)
            .Where(t => t.StartedAtUtc is not null && t.EndedAtUtc is not null)
            .Select(t => new PhaseSpanRecord(t.PhaseName, t.StartedAtUtc!.Value, t.EndedAtUtc!.Value, t.VisitCount))];
    }

    /// <summary>
    /// Captures the database environment from the message database, or <see langword="null"/> when it cannot be read.
    /// </summary>
    /// <param name="udid">The device UDID.</param>
    /// <param name="cancellationToken">Observes cancellation.</param>
    /// <returns>The captured snapshot, or <see langword="null"/> when the database is absent or unreadable.</returns>
    private async Task<DatabaseEnvironmentSnapshot?> CaptureEnvironmentAsync(string udid, CancellationToken cancellationToken)
    {
        try
        {
            // A missing database is an expected case, not an error: the report is still built,
            // just without an environment section.
            var databasePath = this.pathResolver.GetDatabasePath(udid);
            if (!File.Exists(databasePath))
            {
                return null;
            }

            // Read-only mode keeps the snapshot from creating or changing the database, and
            // disabling pooling means disposal releases the file handle instead of leaving it held
            // by a pool.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            await using var connection = new SqliteConnection(builder.ToString());
            await connection.OpenAsync(cancellationToken);
            await MessageDatabasePragmaConfigurator.ApplyConnectionScopedAsync(connection);

            var rootPath = this.pathResolver.GetDatabaseRootPath();
            var capture = new DatabaseEnvironmentCapture(this.logger);
            return await capture.CaptureAsync(connection, rootPath, cancellationToken);
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            this.logger.LogDebug(ex, "Could not capture the database environment for the diagnostics harvest");
            return null;
        }
    }

    /// <summary>
    /// Writes the harvest text into the device reports folder.
    /// </summary>
    /// <param name="udid">The device UDID.</param>
    /// <param name="fileName">The harvest file name.</param>
    /// <param name="content">The harvest text.</param>
    /// <param name="cancellationToken">Observes cancellation.</param>
    private async Task WriteAsync(string udid, string fileName, string content, CancellationToken cancellationToken)
    {
        try
        {
            var reportsPath = this.pathResolver.GetReportsPath(udid);
            var path = Path.Combine(reportsPath, fileName);
            await File.WriteAllTextAsync(path, content, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            this.logger.LogDebug(ex, "Could not write the diagnostics harvest to disk");
        }
    }
}
