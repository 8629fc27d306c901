using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Stores per-state backup timings per device; the averages are filtered by transport and backup
/// type, so numbers from one medium never skew another's estimate.
/// </summary>
public interface IBackupStateTimingsRepository
{
    /// <summary>Bulk insert timings collected during a lifecycle.</summary>
    Task WriteTimingsAsync(string udid, IReadOnlyList<BackupStateTiming> timings, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the most-recent successful timings for a device, aggregated as the average per state. Used by the estimator to warm-start ETAs across app restarts.
    /// </summary>
    Task<IReadOnlyList<StateTimingAverage>> GetAverageStateDurationsAsync(
        string udid,
        WeltaVio.Devices.Contracts.Transport.DeviceTransport medium,
        BackupType backupType,
        int maxLifecycles,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the average backup throughput in bytes-per-second across the most recent successful lifecycles for this device. Null when no data exists.
    /// </summary>
    Task<double?> GetAverageThroughputBytesPerSecAsync(
        string udid,
        WeltaVio.Devices.Contracts.Transport.DeviceTransport medium,
        BackupType backupType,
        int maxLifecycles,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Per-device extraction timings. Returns null when no row exists.
    /// </summary>
    Task<ExtractionTimingsDto?> GetExtractionTimingsAsync(
        string udid,
        CancellationToken cancellationToken = default);
}
