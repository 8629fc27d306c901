using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Abstractions;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// Handles the Cancelled state: records the cancelled attempt, flushes the state
/// timings, keeps the cancelled result visible for a short delay and then
/// returns the device to Idle.
/// Concurrency: one transition at a time per device.
/// </summary>
public sealed class CancelledStateHandler : StateHandlerBase
{
    private readonly ITimeProvider _timeProvider;
    private readonly IFailedAttemptHistoryRecorder _failedAttemptRecorder;
    private readonly IStateTimingsFlusher _stateTimingsFlusher;

    /// <inheritdoc />
    public CancelledStateHandler(
        ILogger<CancelledStateHandler> logger,
        ITimeProvider timeProvider,
        IFailedAttemptHistoryRecorder failedAttemptRecorder,
        IStateTimingsFlusher stateTimingsFlusher)
        : base(logger, "Backup Cancelled")
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _failedAttemptRecorder = failedAttemptRecorder ?? throw new ArgumentNullException(nameof(failedAttemptRecorder));
        _stateTimingsFlusher = stateTimingsFlusher ?? throw new ArgumentNullException(nameof(stateTimingsFlusher));
    }

    /// <inheritdoc />
    public override async Task HandleAsync(DeviceContext context, IDeviceStateManager stateManager, CancellationToken cancellationToken)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        var device = context.Device;

        try
        {
            LogInfo(device, "Entering Cancelled state");

            // Record the cancelled attempt and commit its state timings.
            try
            {
                _failedAttemptRecorder.RecordCancelledAttempt(context);
                // CancellationToken.None here and below lets the flush, the display delay and the
                // return to Idle finish even after the device's work was cancelled.
                await _stateTimingsFlusher.FlushAsync(context, CancellationToken.None);
            }
            catch (Exception ex)
            {
                LogException(ex, device, "Error recording cancelled attempt");
            }

            // Hold the cancelled result before returning to Idle.
            await _timeProvider.DelayAsync(FailedAttemptHistoryRecorder.CancelledDisplayDelay, CancellationToken.None);

            // A failure while recording or flushing is only logged, so the device still
            // returns to Idle.
            await stateManager.FireTriggerAsync(device, DeviceTrigger.TransitionToIdle, CancellationToken.None);
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Error in Cancelled state handler");
        }
    }
}
