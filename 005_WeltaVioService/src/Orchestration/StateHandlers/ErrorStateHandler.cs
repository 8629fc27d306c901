using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.IPC.Events;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Abstractions;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// Handles the Error state: broadcasts ERROR status, sends error notifications, auto-returns to
/// Idle after the error display delay.
/// Single Responsibility: Error state processing (broadcast -> notify -> delay -> auto-return).
/// </summary>
public sealed class ErrorStateHandler : StateHandlerBase
{
    /// <summary>
    /// Notification event type for backup-phase errors (distinct event types per
    /// failure path so one path's cooldown never suppresses the other's).
    /// </summary>
    private const string BackupErrorEventType = "BackupError";

    /// <summary>Notification event type for extraction-phase errors.</summary>
    private const string ExtractionErrorEventType = "ExtractionError";

    /// <summary>
    /// Notification event type for the "this device needs a USB connection
    /// to back up" reminder.
    /// </summary>
    public const string NeedsUsbReminderEventType = "BackupNeedsUsb";

    /// <summary>
    /// Tag prefix of a needs-USB reminder; one tag per device, so re-entry
    /// replaces the reminder instead of stacking it.
    /// </summary>
    public const string NeedsUsbReminderTagPrefix = "backup-needs-usb";

    /// <summary>Builds the tag for a device's needs-USB reminder.</summary>
    public static string NeedsUsbReminderTag(string udid) => NeedsUsbReminderTagPrefix + "-" + udid;

    private readonly IStatusBroadcaster _statusBroadcaster;
    private readonly ITimeProvider _timeProvider;
    private readonly INotificationService _notificationService;
    private readonly IConfigurationManager _configurationManager;
    private readonly IFailedAttemptHistoryRecorder _failedAttemptRecorder;
    private readonly INotificationDeviceNameResolver _deviceNameResolver;
    private readonly IStateTimingsFlusher _stateTimingsFlusher;

    /// <inheritdoc />
    public ErrorStateHandler(
        ILogger<ErrorStateHandler> logger,
        IStatusBroadcaster statusBroadcaster,
        ITimeProvider timeProvider,
        INotificationService notificationService,
        IConfigurationManager configurationManager,
        IFailedAttemptHistoryRecorder failedAttemptRecorder,
        INotificationDeviceNameResolver deviceNameResolver,
        IStateTimingsFlusher stateTimingsFlusher)
        : base(logger, "Error")
    {
        _stateTimingsFlusher = stateTimingsFlusher ?? throw new ArgumentNullException(nameof(stateTimingsFlusher));
        _statusBroadcaster = statusBroadcaster ?? throw new ArgumentNullException(nameof(statusBroadcaster));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
        _failedAttemptRecorder = failedAttemptRecorder ?? throw new ArgumentNullException(nameof(failedAttemptRecorder));
        _deviceNameResolver = deviceNameResolver ?? throw new ArgumentNullException(nameof(deviceNameResolver));
    }

    /// <inheritdoc />
    public override async Task HandleAsync(DeviceContext context, IDeviceStateManager stateManager, CancellationToken cancellationToken)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        var device = context.Device;
        var idleTriggerAttempted = false;

        try
        {
            LogInfo(device, "Entering Error state");

            // The fallback message also feeds the notification text, so an Error state with no
            // recorded error still shows a message.
            var errorMessage = context.LastError ?? "An unknown error occurred during backup";

            // Only backup-phase failures are recorded as failed attempts; extraction
            // failures are not.
            if (context.ExtractionResult == null)
            {
                _failedAttemptRecorder.RecordFailedAttempt(context, errorMessage);
            }

            // Commit the state timings before returning to Idle.
            await _stateTimingsFlusher.FlushAsync(context, CancellationToken.None);

            LogInfo(device, "Broadcasting error state with message: {ErrorMessage}", errorMessage);

            var errorEvent = new ErrorEvent
            {
                DeviceUdid = device.Udid,
                Device = device,
                Code = MapErrorCode(context),
                Message = errorMessage,
                Timestamp = DateTime.UtcNow
            };

            await _statusBroadcaster.BroadcastErrorAsync(errorEvent, CancellationToken.None);
            LogInfo(device, "Error state broadcast completed");

            // Notify the user about the failure via a native toast (no popup) — success
            // path never reaches here, so failures-only is a structural guarantee.
            await SendErrorNotificationAsync(context, errorMessage, CancellationToken.None);

            // Delay so the error state is visible before the return to Idle.
            await _timeProvider.DelayAsync(
                FailedAttemptHistoryRecorder.ErrorDisplayDelay,
                CancellationToken.None);

            // If an earlier step throws, the exception is logged and the catch block fires this
            // trigger, so the device does not stay in Error.
            idleTriggerAttempted = true;
            await stateManager.FireTriggerAsync(device, DeviceTrigger.TransitionToIdle, CancellationToken.None);
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Error in Error state handler");

            if (!idleTriggerAttempted)
            {
                try
                {
                    await stateManager.FireTriggerAsync(device, DeviceTrigger.TransitionToIdle, CancellationToken.None);
                }
                catch (Exception triggerEx)
                {
                    LogException(triggerEx, device, "Failed to return to Idle from Error state");
                }
            }
        }
    }

    // --- Helper methods for readability ---

    private static string MapErrorCode(DeviceContext context)
    {
        var backupResult = context.BackupResult;

        // Only the encrypted-backup code maps to its own code; a null BackupResult falls through
        // to the generic one.
        if (backupResult?.ErrorCode == BackupErrorCode.Encrypted)
        {
            return "DEVICE_BACKUP_ENCRYPTED";
        }

        // Everything else maps to the generic internal error
        return "INTERNAL_ERROR";
    }


    private async Task SendErrorNotificationAsync(
        DeviceContext context,
        string errorMessage,
        CancellationToken cancellationToken)
    {
        try
        {
            var config = await _configurationManager.GetConfigurationAsync(cancellationToken);

            // When the global switch is off, no needs-USB reminder is sent either, because this
            // check comes first.
            if (!config.ShowNotifications)
            {
                return;
            }

            var device = context.Device;
            var isExtractionError = context.ExtractionResult != null;

            // A backup-phase failure that needs a USB connection gets the needs-USB
            // reminder instead of the generic error notification.
            if (!isExtractionError && IsGenuinelyNeedsUsb(errorMessage))
            {
                await SendNeedsUsbReminderAsync(device, config, cancellationToken);
                return;
            }

            // Extraction-phase failures are distinct events from backup-phase failures so a given
            // cooldown governs exactly one failure path.
            var eventType = isExtractionError ? ExtractionErrorEventType : BackupErrorEventType;
            var mode = isExtractionError ? config.Notifications.ExtractionError : config.Notifications.BackupError;

            // The mode check comes before the cooldown so a disabled event does not use up its
            // cooldown window.
            if (mode == NotificationMode.Off)
            {
                return;
            }

            if (!_notificationService.CheckCooldown(
                    eventType,
                    device.Udid,
                    config.Notifications.CooldownMinutes))
            {
                LogDebug(device, "Error notification suppressed by cooldown");
                return;
            }

            var title = _deviceNameResolver.BuildTitle(device, isExtractionError ? "Extraction Failed" : "Backup Failed");

            await _notificationService.SendErrorNotificationAsync(title, errorMessage, mode, cancellationToken, device);
        }
        catch (Exception ex)
        {
            // This overload logs without the device, so the entry is not tagged with the device.
            LogException(ex, "Failed to send error notification (non-critical)");
        }
    }

    /// <summary>
    /// True only when the error message is exactly the needs-USB failure message
    /// (exact ordinal match).
    /// </summary>
    private static bool IsGenuinelyNeedsUsb(string errorMessage)
        => string.Equals(errorMessage, "This device needs a USB connection to back up right now — Wi-Fi backup isn't connecting.", StringComparison.Ordinal);

    /// <summary>
    /// Shows the needs-USB reminder for this device, honoring the notification
    /// cooldown. The per-device tag replaces any live reminder in place, so
    /// re-entering the state updates rather than stacks.
    /// </summary>
    private async Task SendNeedsUsbReminderAsync(
        Device device,
        WeltaVio.Core.Models.ServiceConfiguration config,
        CancellationToken cancellationToken)
    {
        if (!_notificationService.CheckCooldown(
                NeedsUsbReminderEventType,
                device.Udid,
                config.Notifications.CooldownMinutes))
        {
            LogDebug(device, "Needs-USB reminder suppressed by cooldown (already shown for this device-error state)");
            return;
        }

        // The reminder always uses Action mode and ignores the configured BackupError mode, so it
        // shows even when backup error notifications are off.
        await _notificationService.SendInfoNotificationAsync(
            _deviceNameResolver.BuildTitle(device, "connect over USB to back up"),
            "Wi-Fi backup isn't connecting right now. Connect it to your PC with a USB cable to back it up. This reminder stays until you connect USB or dismiss it.",
            NotificationMode.Action,
            NeedsUsbReminderTag(device.Udid),
            cancellationToken,
            device);
    }
}
