using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Hosted service that applies NTFS compression to the backup root at startup.
/// Runs once when the service host starts. Non-blocking — errors are logged and swallowed.
/// </summary>
public class BackupCompressionStartupService : ComponentBase, IHostedService
{
    private static readonly TimeSpan CheckpointCleanupAge = TimeSpan.FromDays(7);

    private readonly IDevicePathResolver _devicePathResolver;
    private readonly IServiceScopeFactory _scopeFactory;

    public BackupCompressionStartupService(
        IDevicePathResolver devicePathResolver,
        IServiceScopeFactory scopeFactory,
        ILogger<BackupCompressionStartupService> logger)
        : base(logger, "Backup Compression")
    {
        _devicePathResolver = devicePathResolver ?? throw new ArgumentNullException(nameof(devicePathResolver));
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The path is resolved on the calling thread, so a failing resolver throws out of
        // StartAsync instead of being lost inside the background task.
        var backupRoot = _devicePathResolver.GetBackupRootPath();
        // The work is started without awaiting, so host startup never waits for compression or
        // cleanup. The token only stops the task from starting; once running, it cannot be
        // cancelled.
        _ = Task.Run(() => RunStartupTasksAsync(backupRoot), cancellationToken);
        return Task.CompletedTask;
    }

    private async Task RunStartupTasksAsync(string backupRoot)
    {
        // Non-blocking — if the directory does not exist yet, do nothing
        if (Directory.Exists(backupRoot))
        {
            ApplyStartupCompression(backupRoot);
        }
        else
        {
            LogDebug("BackupCompressionStartupService: Backup root does not exist yet, skipping compression: {Path}", backupRoot);
        }

        // Cleanup runs even when the backup root is missing, because checkpoints are handled by
        // ICheckpointManager and are not looked up under this root.
        await CleanupOldCheckpointsAsync();
    }

    /// <summary>
    /// Cleans up checkpoint files older than <see cref="CheckpointCleanupAge"/> at startup.
    /// Non-blocking — errors are logged and swallowed so service startup is not interrupted.
    /// </summary>
    private async Task CleanupOldCheckpointsAsync()
    {
        try
        {
            // A scope is created because this hosted service lives as a singleton and
            // ICheckpointManager may be registered as scoped. Disposing the scope releases that
            // manager after the single run.
            using var scope = _scopeFactory.CreateScope();
            var checkpointManager = scope.ServiceProvider.GetRequiredService<ICheckpointManager>();
            var cleaned = await checkpointManager.CleanupOldCheckpointsAsync(CheckpointCleanupAge);

            // A count of zero is not logged, so a quiet startup adds no noise. With the 7-day age,
            // a checkpoint 8 days old is removed and one 6 days old is kept.
            if (cleaned > 0)
            {
                LogInfo("Cleaned up {Count} old checkpoint file(s) older than {Days} days",
                    cleaned, (int)CheckpointCleanupAge.TotalDays);
            }
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to clean up old checkpoint files (non-critical)");
        }
    }

    /// <summary>
    /// Only the root and its direct children are compressed here. Deeper folders are left to
    /// whatever NtfsCompressionHelper.ApplyCompression does with a directory.
    /// </summary>
    private void ApplyStartupCompression(string backupRoot)
    {
        // Apply compression to the root itself (safety net)
        NtfsCompressionHelper.ApplyCompression(backupRoot, Logger);

        // Enumerate one level of subdirectories and compress each
        try
        {
            // Enumeration is lazy, so a directory removed mid-loop or an access error can be
            // thrown partway through. The catch below then skips the remaining subdirectories.
            foreach (var subDir in Directory.EnumerateDirectories(backupRoot))
            {
                NtfsCompressionHelper.ApplyCompression(subDir, Logger);
            }
        }
        catch (Exception ex)
        {
            // This should rarely happen since we check Directory.Exists() before calling this method,
            // but could occur due to permissions issues, I/O errors, or race conditions
            LogException(ex, "BackupCompressionStartupService: Error enumerating backup subdirectories: {Path}", backupRoot);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
