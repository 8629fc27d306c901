using WeltaVio.Core.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Repository interface for device-scoped extraction metadata persistence.
/// </summary>
public interface IExtractionMetadataRepository
{

    /// <summary>
    /// Save extraction metadata (device changes, attachment timestamp range).
    /// </summary>
    Task SaveMetadataAsync(string udid, ExtractionMetadata metadata);

    /// <summary>
    /// Get the most recent extraction metadata for a device.
    /// </summary>
    Task<ExtractionMetadata?> GetLatestMetadataAsync(string udid);

    /// <summary>
    /// Save extraction metrics (counts and timing).
    /// </summary>
    Task SaveMetricsAsync(string udid, ExtractionMetrics metrics);

    /// <summary>
    /// Get the recent extraction metrics history for a device.
    /// </summary>
    Task<IEnumerable<ExtractionMetrics>> GetMetricsHistoryAsync(string udid, int limit = 10);
}
