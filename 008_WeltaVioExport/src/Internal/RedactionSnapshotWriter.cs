using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.Models.Export;
using WeltaVio.Core.Models.Redaction;
using WeltaVio.Export.Utilities;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Export.Internal;

/// <summary>
/// Snapshots the operator's redaction <em>intent</em> at the moment a
/// production is generated. Resolves the emitted Bates range, then asks
/// the <see cref="IRedactionSnapshotWriter"/> to persist a snapshot keyed
/// on <c>exportId</c>.
///
/// <para>
/// Failure behavior: snapshot write is BEST-EFFORT. The artifact has
/// already landed at this point in the pipeline; a snapshot error must not
/// delete or corrupt the production file. The catch logs at Error level and
/// lets the export return success.
/// </para>
///
/// <para>
/// Skip conditions:
/// <list type="bullet">
///   <item>Writer not wired.</item>
///   <item><c>view_id</c> empty — nothing to snapshot against.</item>
///   <item><c>export_id</c> empty — the snapshot is keyed on
///         <c>export_id</c> and cannot be written without it.</item>
/// </list>
/// </para>
/// </summary>
internal static class RedactionSnapshotWriter
{
    /// <summary>
    /// Compose and persist the snapshot for a completed export. Safe to
    /// call when the writer is unset (no-op).
    /// </summary>
    internal static async Task TryWriteAsync(
        IRedactionSnapshotWriter? writer,
        ILogger logger,
        ExportRequest request,
        int evidencePages,
        CancellationToken cancellationToken)
    {
        if (writer is null)
        {
            return;
        }

        // Checks run before any Bates work, so skipped requests cost nothing.
        if (string.IsNullOrEmpty(request.ViewId))
        {
            // No view stamped on the request — there's no row to write against.
            return;
        }

        if (string.IsNullOrEmpty(request.ExportId))
        {
            // No exportId stamped on the request. The snapshot is keyed on
            // export_id, so skip rather than write an unjoinable row.
            return;
        }

        // An explicit BatesRange on the request is used verbatim; it is derived only when absent.
        var batesRange = request.BatesRange ?? DeriveBatesRange(request, evidencePages);

        try
        {
            await writer.SnapshotAsync(request.ViewId, request.ExportId, batesRange, cancellationToken)
                .ConfigureAwait(false);

            logger.LogInformation(
                "Redaction snapshot written for export {ExportId} (view {ViewId}, bates {BatesRange})",
                request.ExportId,
                request.ViewId,
                batesRange);
        }
        catch (OperationCanceledException)
        {
            // Caller-driven cancel is not a snapshot failure — propagate so
            // the operator's "cancel" intent holds.
            throw;
        }
        catch (Exception ex)
        {
            // The artifact is already written, so this failure is logged and the export still
            // succeeds.
            logger.LogError(
                ex,
                "Redaction snapshot write failed for export {ExportId} (view {ViewId}, bates {BatesRange}). PDF artifact retained; snapshot row is missing and will need reconciliation.",
                request.ExportId,
                request.ViewId,
                batesRange);
        }
    }

    private static string DeriveBatesRange(ExportRequest request, int evidencePages)
    {
        // BatesStartNumberOverride wins over Template.BatesStartNumber when
        // supplied. EndBates is computed off the EVIDENCE page count, NOT off
        // the wire's TotalPages.
        var template = request.Template;
        var startNumber = request.BatesStartNumberOverride
            ?? template.BatesStartNumber;
        // Start numbers below 1, zero and negative included, are raised to 1.
        if (startNumber < 1)
        {
            startNumber = 1;
        }

        // Zero or negative page counts still yield a single-page range. Example: start 5, 0 pages
        // gives 5 to 5; start 5, 10 pages gives 5 to 14.
        var pageCount = Math.Max(1, evidencePages);
        var endNumber = startNumber + pageCount - 1;

        var prefix = template.BatesPrefix ?? string.Empty;
        // Padding width is clamped to 2 through 8 whatever the template says.
        var padding = Math.Clamp(template.BatesPaddingWidth, 2, 8);

        var start = BatesFormatter.Format(prefix, startNumber, padding, template.BatesSeparator);
        var end = BatesFormatter.Format(prefix, endNumber, padding, template.BatesSeparator);

        return $"{start}-{end}";
    }
}
