using WeltaVio.Core.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Pure backup execution — spawns ios, parses stdout, updates the DeviceContext.
/// All historical-record persistence belongs to <see cref="IBackupHistoryRepository"/>.
/// </summary>
public interface IBackupExecutor
{
    /// <summary>
    /// Runs a single backup attempt; recording the attempt in history is left to the caller.
    /// </summary>
    Task<BackupResult> ExecuteBackupAsync(WeltaVio.Service.Orchestration.BackupAttemptContext context, CancellationToken cancellationToken = default);
}
