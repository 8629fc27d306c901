using Microsoft.Data.Sqlite;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Repositories;

/// <summary>
/// Extraction metadata repository.
/// </summary>
public class ExtractionMetadataRepository : Repository, IExtractionMetadataRepository {
    #region Fields

    /// <summary>
    /// Path resolver for device paths.
    /// </summary>
    private readonly IDevicePathResolver _pathResolver;

    #endregion

    #region DatabaseOperations

    /// <summary>
    /// Initializes a new instance of the <see cref="ExtractionMetadataRepository"/> class.
    /// </summary>
    /// <param name="pathResolver">The path resolver for device paths.</param>
    /// <param name="contextAccessor">The device context accessor.</param>
    /// <param name="connectionFactory">The scoped connection factory.</param>
    /// <param name="logger">The logger instance.</param>
    public ExtractionMetadataRepository(
        IDevicePathResolver pathResolver,
        IDeviceContextAccessor contextAccessor,
        IScopedConnectionFactory connectionFactory,
        ILogger<ExtractionMetadataRepository> logger)
        : base(contextAccessor, connectionFactory, logger, nameof(ExtractionMetadataRepository)) {
        // Rejected at construction so a missing resolver fails at startup rather than on first
        // use.
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
    }

    /// <summary>
    /// Saves extraction metadata to the database.
    /// </summary>
    public Task SaveMetadataAsync(string udid, ExtractionMetadata metadata) {
        // Nothing is persisted; the call only logs and completes.
        LogDebug(Device, "SaveMetadataAsync called (stub implementation)");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Retrieves the latest metadata for a device.
    /// </summary>
    public Task<ExtractionMetadata?> GetLatestMetadataAsync(string udid) {
        LogDebug(Device, "GetLatestMetadataAsync called (stub implementation)");
        // Always yields null, so callers must handle "no metadata" as the normal result.
        return Task.FromResult<ExtractionMetadata?>(null);
    }

    /// <summary>
    /// Saves extraction metrics to the database.
    /// </summary>
    public Task SaveMetricsAsync(string udid, ExtractionMetrics metrics) {
        LogDebug(Device, "SaveMetricsAsync called (stub implementation)");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Retrieves extraction metrics history for a device.
    /// </summary>
    public Task<IEnumerable<ExtractionMetrics>> GetMetricsHistoryAsync(string udid, int limit = 10) {
        LogDebug(Device, "GetMetricsHistoryAsync called (stub implementation)");
        // Always empty regardless of limit.
        return Task.FromResult<IEnumerable<ExtractionMetrics>>(Array.Empty<ExtractionMetrics>());
    }
    #endregion
}
