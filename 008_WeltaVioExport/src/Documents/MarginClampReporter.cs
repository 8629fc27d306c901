using Microsoft.Extensions.Logging;
using WeltaVio.Export.RenderPlan.Models;

namespace WeltaVio.Export.Documents;

/// <summary>
/// Surfaces a <see cref="MarginClampDiagnostics"/> — the record of the fixed edge
/// padding consuming the resolved bubble column, i.e. the produced PDF NOT using the
/// requested margins.
/// </summary>
internal static class MarginClampReporter
{
    /// <param name="clamp">The clamp record from the render; null when nothing was clamped.</param>
    /// <param name="logger">The logger of the calling export surface.</param>
    internal static void Report(MarginClampDiagnostics? clamp, ILogger logger)
    {
        // Null means the requested margins were applied as given, so nothing is logged.
        if (clamp is null) return;
        // Dividing by 72 converts points to inches; for example, 54pt prints as 0.75in. The values
        // are passed in the same order as the placeholders in the message, because structured
        // logging binds them by position.
        logger.LogWarning(
            "Export page margins were CLAMPED — the produced PDF does not use the requested margins. "
            + "Requested left/right {RequestedLeftIn:F2}in/{RequestedRightIn:F2}in "
            + "({RequestedLeftPt:F1}pt/{RequestedRightPt:F1}pt) would leave a {RequestedColumnPt:F2}pt bubble column "
            + "across {ColumnCount} layout column(s), below the {MinColumnPt:F2}pt minimum needed to render "
            + "message content; applied {AppliedLeftIn:F2}in/{AppliedRightIn:F2}in "
            + "({AppliedLeftPt:F1}pt/{AppliedRightPt:F1}pt) instead. Reduce the template's horizontal margins, "
            + "or switch to a single-column layout, to have the requested geometry honored exactly (#2579).",
            clamp.RequestedMarginLeftPt / 72f, clamp.RequestedMarginRightPt / 72f,
            clamp.RequestedMarginLeftPt, clamp.RequestedMarginRightPt,
            clamp.RequestedBubbleColumnWidthPt, clamp.ColumnCount, clamp.MinBubbleColumnWidthPt,
            clamp.AppliedMarginLeftPt / 72f, clamp.AppliedMarginRightPt / 72f,
            clamp.AppliedMarginLeftPt, clamp.AppliedMarginRightPt);
    }
}
