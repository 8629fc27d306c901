/*
 * Persists ExtractionState checkpoints under string ids. CreateCheckpointAsync returns the id that
 * the load and delete calls take and that ListCheckpointsAsync lists. Loading can yield null.
 * Cleanup takes an age span and returns an int count.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Models;
namespace WeltaVio.Core.Interfaces;

public interface ICheckpointManager
{

    Task<string> CreateCheckpointAsync(ExtractionState state, CancellationToken cancellationToken = default);

    Task<ExtractionState?> LoadCheckpointAsync(string checkpointId, CancellationToken cancellationToken = default);

    Task DeleteCheckpointAsync(string checkpointId, CancellationToken cancellationToken = default);

    Task<int> CleanupOldCheckpointsAsync(TimeSpan olderThan, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> ListCheckpointsAsync(CancellationToken cancellationToken = default);
}
