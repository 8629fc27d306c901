/*
 * Immutable progress snapshot: current and estimated page counts, phase, percentage and optional
 * status text.
 */
using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Core.Models.Export;

public class ExportProgress
{
    public int CurrentPage { get; init; }
    public int EstimatedTotalPages { get; init; }
    public ExportPhase Phase { get; init; }
    public double Percentage { get; init; }
    public string? StatusMessage { get; init; }
}
