namespace WeltaVio.Service.Models;

/// <summary>
/// Outcome of one extraction stage, with counts of rows added and updated and an optional untyped
/// payload such as resume checkpoint data.
/// </summary>
public class StageResult
{
    /// <summary>
    /// Whether the stage completed successfully.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if the stage failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Items added to the database by this stage.
    /// </summary>
    public long ItemsAdded { get; set; }

    /// <summary>
    /// Items updated in the database by this stage.
    /// </summary>
    public long ItemsUpdated { get; set; }

    /// <summary>
    /// Additional data from the stage (e.g., checkpoint data for resume).
    /// </summary>
    public object? Data { get; set; }
}
