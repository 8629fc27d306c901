namespace WeltaVio.Service.Models;

/// <summary>
/// Result of validating a single iOS database table.
/// </summary>
public class IosTableValidationResult
{
    /// <summary>
    /// Entity name (e.g., "Chats", "Messages", "Contacts").
    /// </summary>
    public required string Entity { get; init; }

    /// <summary>
    /// Total rows in the source table.
    /// </summary>
    public required long SourceCount { get; init; }

    /// <summary>
    /// Rows reported as extracted by WeltaVio.
    /// </summary>
    public required long ExtractedCount { get; init; }

    /// <summary>
    /// Percentage discrepancy between source and extracted counts.
    /// </summary>
    public double DiscrepancyPercentage => SourceCount == 0 ? 0 : Math.Abs((double)(ExtractedCount - SourceCount) / SourceCount * 100);

    /// <summary>
    /// Whether this table validation is within acceptable threshold.
    /// </summary>
    public bool IsValid => DiscrepancyPercentage <= 5;
}
