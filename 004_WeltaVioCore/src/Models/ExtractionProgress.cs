using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Core.Models;

/// <summary>
/// Progress information for device extraction operation.
/// </summary>
public class ExtractionProgress
{
    /// <summary>
    /// UDID of the device being extracted.
    /// </summary>
    public required string DeviceUdid { get; set; }

    /// <summary>
    /// Current device state.
    /// </summary>
    public DeviceState State { get; set; }

    /// <summary>
    /// Overall progress percentage (0-100).
    /// </summary>
    public double PercentComplete { get; set; }

    /// <summary>
    /// Current phase description (e.g., "Backup", "Extraction", "Database").
    /// </summary>
    public string? OperationType { get; set; }

    /// <summary>
    /// Current item being processed (e.g., "Processed 100 messages").
    /// </summary>
    public string? CurrentItem { get; set; }

    /// <summary>
    /// Total items processed so far.
    /// </summary>
    public long ItemsProcessed { get; set; }

    /// <summary>
    /// Total items to process (if known).
    /// </summary>
    public long TotalItems { get; set; }

    /// <summary>
    /// Elapsed time since extraction started.
    /// </summary>
    public TimeSpan ElapsedTime { get; set; }

    /// <summary>
    /// Estimated time remaining (null if cannot estimate).
    /// </summary>
    public TimeSpan? EstimatedTimeRemaining { get; set; }
}
