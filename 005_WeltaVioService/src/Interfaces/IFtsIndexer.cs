using WeltaVio.Devices.Contracts.Models;
using Microsoft.Data.Sqlite;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Keeps the FTS5 message index in step; incremental updates resume from the last indexed ROWID, a
/// rebuild starts over, and device is only used for logging.
/// </summary>
public interface IFtsIndexer
{
    /// <summary>
    /// Updates FTS5 index with new messages since last indexed ROWID.
    /// Device-scoped variant with logging support.
    /// </summary>
    /// <param name="connection">Database connection</param>
    /// <param name="device">Device identifier (for logging)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Number of messages indexed</returns>
    Task<int> UpdateIndexAsync(SqliteConnection connection, Device device = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Full rebuild of FTS5 index from scratch.
    /// Device-scoped variant with logging support.
    /// </summary>
    /// <param name="connection">Database connection</param>
    /// <param name="device">Device identifier (for logging)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Total number of messages indexed</returns>
    Task<int> RebuildIndexAsync(SqliteConnection connection, Device device = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Optimize FTS5 index for optimal search performance
    /// </summary>
    /// <param name="connection">Database connection</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task OptimizeIndexAsync(SqliteConnection connection, CancellationToken cancellationToken = default);
}
