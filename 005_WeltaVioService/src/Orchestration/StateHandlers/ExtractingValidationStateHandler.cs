namespace WeltaVio.Service.Orchestration.StateHandlers;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;

/// <summary>
/// Extraction validation state handler.
/// Validates extraction results by checking database integrity.
///
/// Transitions to:
/// - Extracting_Complete when validation succeeds
/// - Extracting_Failed when validation fails (FKs, constraints, etc.)
/// - Cancelled when extraction is cancelled
/// </summary>
public sealed class ExtractingValidationStateHandler : StateHandlerBase
{
    /// <summary>Total number of validation steps (for progress reporting).</summary>
    private const int TOTAL_VALIDATION_STEPS = 5;

    private readonly IExtractionValidator _validator;
    private readonly IExtractionProgressReporter _progressReporter;

    public ExtractingValidationStateHandler(
        ILogger<ExtractingValidationStateHandler> logger,
        IExtractionValidator validator,
        IExtractionProgressReporter progressReporter)
        : base(logger, "Extracting Validate")
    {
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _progressReporter = progressReporter ?? throw new ArgumentNullException(nameof(progressReporter));
    }

    /// <inheritdoc/>
    public override async Task HandleAsync(DeviceContext context, IDeviceStateManager stateManager, CancellationToken cancellationToken)
    {
        // Only a null context is rejected here; a null state manager fails later, at the first
        // trigger it has to fire.
        ArgumentNullException.ThrowIfNull(context, nameof(context));

        var device = context.Device;

        LogInfo(device, "Entering Extracting_Validation state");

        // Size the on-disk Messages.db once extraction has finished writing it, so the resting
        // footprint and high-water mark are real rather than an estimate.
        context.DiskUsageTracker?.SampleExtractionDbSizeFromPath(device.DatabasePath);

        // The backup path is only checked for presence, since validation itself opens the database
        // at device.DatabasePath rather than anything under the backup path.
        var backupPath = context.BackupPath;

        // Validate we have the backup path
        if (string.IsNullOrEmpty(backupPath))
        {
            LogError(device, "Backup path not found in context");
            context.LastError = "Backup path not available";
            // A missing backup path fails the state before any database connection is opened, and
            // LastError carries the reason forward to the failure handling.
            await stateManager.FireTriggerAsync(device, DeviceTrigger.OperationFailed, cancellationToken);
            return;
        }

        try
        {
            LogInfo(device, "Starting extraction validation");

            var dbFilePath = device.DatabasePath;
            // Mode=ReadOnly keeps validation from writing to the extracted database. If the file
            // does not exist, opening fails instead of creating an empty database, and that
            // failure lands in the general catch below.
            var readOnlyConnectionString = $"Data Source={dbFilePath};Mode=ReadOnly";
            await using var localDb = new SqliteConnection(readOnlyConnectionString);
            await localDb.OpenAsync(cancellationToken);

            // Report progress: validation starting (0 of 5 steps)
            try
            {
                // Both progress reports are wrapped separately, so a broken reporter can only log
                // a warning. It can never turn a good extraction into a failed one.
                await _progressReporter.ReportProgressAsync(
                    device,
                    DeviceState.Extracting_Validation,
                    0,
                    TOTAL_VALIDATION_STEPS,
                    "Starting validation",
                    cancellationToken);
            }
            catch (Exception progressEx)
            {
                // Progress reporting failure should not block validation
                LogWarning(device, "Failed to report progress: {Error}", progressEx.Message);
            }

            // Perform validation on local read-only connection (validator accepts SqliteConnection)
            var validationResult = await _validator.ValidateExtractionAsync(device, localDb, cancellationToken);

            // Report progress: validation complete (all steps done)
            try
            {
                // Reporting TOTAL_VALIDATION_STEPS of TOTAL_VALIDATION_STEPS (5 of 5) marks the
                // phase as finished whether validation passed or failed.
                await _progressReporter.ReportProgressAsync(
                    device,
                    DeviceState.Extracting_Validation,
                    TOTAL_VALIDATION_STEPS,
                    TOTAL_VALIDATION_STEPS,
                    currentItem: null, // Clear description when complete
                    cancellationToken);
            }
            catch (Exception progressEx)
            {
                // Progress reporting failure should not block validation completion
                LogWarning(device, "Failed to report final progress: {Error}", progressEx.Message);
            }

            if (validationResult.IsValid)
            {
                LogInfo(device, "Extraction validation passed");
                // Transition to next state (report writing)
                await stateManager.FireTriggerAsync(device, DeviceTrigger.Complete, cancellationToken);
            }
            else
            {
                // All validator errors are joined into one line, for example "FK missing; bad
                // row", so that LastError holds the whole set.
                var errorMessage = string.Join("; ", validationResult.Errors);
                LogError(device, "Extraction validation failed: {ErrorMessage}", errorMessage);
                context.LastError = errorMessage;
                await stateManager.FireTriggerAsync(device, DeviceTrigger.OperationFailed, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught before the general catch, so a cancelled run fires
            // OperationCancelled rather than OperationFailed.
            LogInfo(device, "Extraction validation cancelled");
            await stateManager.FireTriggerAsync(device, DeviceTrigger.OperationCancelled, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any other failure, including a failed database open or a validator exception, is
            // reported as OperationFailed, with the exception message kept as LastError.
            LogException(ex, device, "Extraction validation failed");
            context.LastError = ex.Message;
            await stateManager.FireTriggerAsync(device, DeviceTrigger.OperationFailed, cancellationToken);
        }
    }
}
