using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// Handles the Step 5: Index Update state of the extraction workflow.
/// Updates the FTS5 index with new messages from the freshly extracted database.
/// </summary>
public sealed class ExtractingIndexUpdateStateHandler : StateHandlerBase
{
    private const int INDEX_BATCH_SIZE = 5000;

    private readonly IFtsIndexer _ftsIndexer;
    private readonly ICheckpointManager _checkpointManager;
    private readonly IDevicePathResolver _pathResolver;
    private readonly IExtractionProgressReporter _progressReporter;

    /// <summary>
    /// Initializes a new instance of the <see cref="ExtractingIndexUpdateStateHandler"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="ftsIndexer">The FTS index updater service.</param>
    /// <param name="checkpointManager">The checkpoint manager service.</param>
    /// <param name="pathResolver">The device path resolver service.</param>
    /// <param name="progressReporter">The extraction progress reporter.</param>
    public ExtractingIndexUpdateStateHandler(
        ILogger<ExtractingIndexUpdateStateHandler> logger,
        IFtsIndexer ftsIndexer,
        ICheckpointManager checkpointManager,
        IDevicePathResolver pathResolver,
        IExtractionProgressReporter progressReporter)
        : base(logger, "Index Update")
    {
        _ftsIndexer = ftsIndexer ?? throw new ArgumentNullException(nameof(ftsIndexer));
        _checkpointManager = checkpointManager ?? throw new ArgumentNullException(nameof(checkpointManager));
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
        _progressReporter = progressReporter ?? throw new ArgumentNullException(nameof(progressReporter));
    }

    /// <inheritdoc />
    public override async Task HandleAsync(
        DeviceContext context,
        IDeviceStateManager stateManager,
        CancellationToken cancellationToken)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        var device = context.Device;
        LogInfo(device, "Entering Extracting_IndexUpdate state");
        // Sample the extraction database size.
        context.DiskUsageTracker?.SampleExtractionDbSizeFromPath(device.DatabasePath);

        // Use the backup path stored in the context
        var tempBackupPath = context.BackupPath;
        // Without a backup path no checkpoint can be written, so the handler fails before opening
        // the database or touching the index.
        if (string.IsNullOrEmpty(tempBackupPath))
        {
            LogError(device, "Backup path not found in context");
            context.LastError = "Backup path not available";
            // The method returns right after firing Failure so that no further trigger is fired
            // for this state.
            await stateManager.FireTriggerAsync(device, DeviceTrigger.Failure, cancellationToken);
            return;
        }

        try
        {
            LogInfo(device, "Starting FTS index update");

            // Get database path
            var tempDatabasePath = _pathResolver.GetDatabasePath(device.Udid);

            // Create fresh SQLite connection to read the freshly extracted database
            await using var tempConnection = new SqliteConnection($"Data Source={tempDatabasePath}");
            // The handler opens its own connection to the freshly extracted database and disposes
            // it when the method ends.
            await tempConnection.OpenAsync(cancellationToken);

            // Report initial progress
            try
            {
                // Progress reporting failures are only logged here, so a broken reporter never
                // turns a good index update into a failure.
                await _progressReporter.ReportProgressAsync(
                    device,
                    DeviceState.CleanupDraining,
                    0,
                    100, // Percentage
                    "Starting index update",
                    cancellationToken);
            }
            catch (Exception escriptexc)
            {
                LogWarning(device, "Failed to report progress: {Error}", escriptexc.Message);
            }

            // Update FTS index using the fresh connection
            var indexedCount = await _ftsIndexer.UpdateIndexAsync(tempConnection, device, cancellationToken);

            LogInfo(device, "Indexed {IndexedCount} messages in FTS5 index", indexedCount);

            // Report final progress
            try
            {
                // The final 100 of 100 is sent before the checkpoint is saved, so progress can
                // show complete even if saving the checkpoint then throws.
                await _progressReporter.ReportProgressAsync(
                    device,
                    DeviceState.CleanupDraining,
                    100,
                    100,
                    null, // No additional info
                    cancellationToken);
            }
            catch (Exception escriptexc)
            {
                LogWarning(device, "Failed to report final progress: {Error}", escriptexc.Message);
            }

            // Create checkpoint for FTS index update completion
            var checkpoint = new ExtractionState
            {
                CheckpointId = Guid.NewGuid().ToString("N"),
                DeviceUdid = device.Udid,
                BackupPath = tempBackupPath,
                CreatedAt = DateTime.UtcNow,
                Phase = ExtractionPhase.IndexUpdate,
                IndexUpdateComplete = true
            };

            // Save checkpoint
            await _checkpointManager.CreateCheckpointAsync(checkpoint, cancellationToken);

            // The checkpoint is written only after UpdateIndexAsync returns, so a resume never
            // skips an index update that did not finish.
            LogInfo(device,
                "FTS index update completed successfully. Indexed: {IndexedCount} messages",
                indexedCount);

            // Trigger success - IndexUpdate phase completed
            await stateManager.FireTriggerAsync(device, DeviceTrigger.PhaseComplete, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A cancellation fires Pause, not Failure, and leaves LastError unchanged, so the run
            // can be resumed later.
            LogInfo(device, "FTS index update cancelled");
            await stateManager.FireTriggerAsync(device, DeviceTrigger.Pause, cancellationToken);
        }
        catch (Exception escriptexc)
        {
            // Any other exception, including one from saving the checkpoint, records its message
            // in LastError and fires Failure.
            LogException(escriptexc, device, "FTS index update failed");
            context.LastError = escriptexc.Message;
            await stateManager.FireTriggerAsync(device, DeviceTrigger.Failure, cancellationToken);
        }
    }
}
