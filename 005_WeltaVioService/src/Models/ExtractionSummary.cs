namespace WeltaVio.Service.Models;

/// <summary>
/// Represents the summary of an extraction operation.
/// </summary>
public class ExtractionSummary
{
    /// <summary>
    /// Device UDID that was extracted.
    /// </summary>
    public required string DeviceUdid { get; set; }

    /// <summary>
    /// Path to the backup directory.
    /// </summary>
    public required string BackupPath { get; set; }

    /// <summary>
    /// When the extraction was performed.
    /// </summary>
    public required DateTime GeneratedAt { get; set; }

    /// <summary>
    /// Duration of the extraction operation.
    /// </summary>
    public required TimeSpan Duration { get; set; }
}
