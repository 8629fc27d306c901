using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// State handler for backup auto-pause state when passcode is required.
/// Sends notifications and device remains in this state until user enters passcode.
/// The backup process will automatically resume when passcode is entered.
/// </summary>
/// <remarks>
/// Entered by the DetectingModifications state handler when the backup attempt fails with
/// IosErrorCode.PasscodeRequired. Block-order rule: handler blocks NEVER await trigger-fire calls
/// back into state handlers (would deadlock via _stateChangeLock). Fire-and-forget where needed.
/// </remarks>
public sealed class BackupWaitingForPasscodeStateHandler : StateHandlerBase
{
    internal const string EventType = "PasscodeRequired";
    internal const string NotificationTagPrefix = "passcode-required";
    internal const string PasscodeDeadlineSentence = "If it isn't entered within 5 minutes, the backup stops and will start over next time.";

    private readonly INotificationService _notificationService;
    private readonly WindowsNotificationService? _windowsNotificationService;
    private readonly IConfigurationManager _configurationManager;
    private readonly INotificationDeviceNameResolver _deviceNameResolver;

    /// <summary>
    /// Initializes a new instance of the <see cref="BackupWaitingForPasscodeStateHandler"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="notificationService">The notification service.</param>
    /// <param name="configurationManager">The configuration manager.</param>
    /// <param name="deviceNameResolver">The device name resolver.</param>
    /// <exception cref="ArgumentNullException">Thrown when any parameter is null.</exception>
    public BackupWaitingForPasscodeStateHandler(
        ILogger<BackupWaitingForPasscodeStateHandler> logger,
        INotificationService notificationService,
        IConfigurationManager configurationManager,
        INotificationDeviceNameResolver deviceNameResolver)
        : base(logger, "Waiting For Passcode")
    {
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        // Null when the service is another implementation; the visibility checks in the reminder
        // loop are then skipped.
        _windowsNotificationService = notificationService as WindowsNotificationService;
        _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
        _deviceNameResolver = deviceNameResolver ?? throw new ArgumentNullException(nameof(deviceNameResolver));
    }

    /// <inheritdoc/>
    public override async Task HandleAsync(
        DeviceContext context,
        IDeviceStateManager stateManager,
        CancellationToken cancellationToken)
    {
        var device = context.Device;
        LogInfo(device, "Entering WaitingForPasscode state - waiting for user to enter passcode on device");

        // Configuration is read on every entry, so notification changes apply on the next time
        // this state is entered.
        var config = await _configurationManager.GetConfigurationAsync(cancellationToken);

        var mode = config.Notifications.PasscodeRequired;
        if (config.ShowNotifications && mode != NotificationMode.None)
        {
            // AttemptCount above 1 means the backup restarted, which switches the title and
            // message wording.
            var isRetry = context.Run.AttemptCount > 1;
            var title = _deviceNameResolver.BuildTitle(
                device,
                isRetry ? "Passcode Required Again" : "Passcode Required");

            var message = isRetry
                ? $"Backup was interrupted and restarted. Please enter your passcode on the device again to continue. {PasscodeDeadlineSentence}"
                : $"Backup needs a passcode to continue. Please unlock your device and enter your passcode. {PasscodeDeadlineSentence}";

            // The tag includes the device UDID so each device's reminder can be found and replaced
            // on its own.
            var notificationTag = $"{NotificationTagPrefix}-{device.Udid}";

            // Cooldown gate: suppress this reminder if SendInfoNotificationAsync ran for the
            // same device within config.Notifications.CooldownMinutes. First entry always shows
            // (no prior record).
            if (_notificationService.CheckCooldown(EventType, device.Udid, config.Notifications.CooldownMinutes))
            {
                await _notificationService.SendInfoNotificationAsync(
                    title,
                    message,
                    mode,
                    notificationTag,
                    cancellationToken,
                    device);
            }
            else
            {
                LogDebug(device, "Passcode required notification suppressed by cooldown");
            }

            // Only Persist mode starts the reminder loop; other modes show the notification once.
            if (mode == NotificationMode.Persist)
            {
                // The loop runs in the background and is not awaited, so HandleAsync returns at
                // once while it polls every 2 seconds until the token is cancelled.
                var reminderTask = Task.Run(
                    async () =>
                    {
                        while (!cancellationToken.IsCancellationRequested)
                        {
                            await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
                            if (cancellationToken.IsCancellationRequested)
                                break;
                            // Re-shows only when the notification is still active but not visible,
                            // meaning it was dismissed but not resolved.
                            if (_windowsNotificationService != null &&
                                !_windowsNotificationService.IsNotificationVisible(notificationTag) &&
                                _windowsNotificationService.IsNotificationActive(notificationTag))
                            {
                                LogInfo(device, "Passcode reminder dismissed externally — re-showing");
                                await _notificationService.SendInfoNotificationAsync(
                                    title,
                                    message,
                                    mode,
                                    notificationTag,
                                    cancellationToken,
                                    device);
                            }
                        }
                    },
                    cancellationToken);

                // Observes the cancelled loop task so its cancellation ends it quietly.
                _ = reminderTask.ContinueWith(_ => { }, TaskContinuationOptions.OnlyOnCanceled);
            }
        }
    }
}
