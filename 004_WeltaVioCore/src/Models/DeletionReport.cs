namespace WeltaVio.Core.Models;

/// <summary>
/// Payload for <c>DeletionsDetected</c> (large; client may request on demand).
/// </summary>
public record DeletionReport
{
    /// <summary>
    /// Counts are carried separately from the GUID lists, so a client can show totals without
    /// requesting the large lists.
    /// </summary>
    public int DeletedCount { get; init; }
    public int RestoredCount { get; init; }
    public List<string> DeletedGuids { get; init; } = [];
    public List<string> RestoredGuids { get; init; } = [];
    public int TotalProcessed { get; init; }
    /// <summary>
    /// Defaults to the moment the record is constructed, in UTC.
    /// </summary>
    public System.DateTime DetectedAt { get; init; } = DateTime.UtcNow;
}
