using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// Shows and dismisses the per-device "Reconnecting over Wi‑Fi…" toast.
/// </summary>
internal sealed class ReconnectNotifier : ComponentBase, IReconnectNotifier
{
    private readonly LoggingHelper _log;
    private readonly INotificationService? _notifications;
    private readonly INotificationDeviceNameResolver? _nameResolver;

    public ReconnectNotifier(
        ILogger logger,
        INotificationService? notifications = null,
        INotificationDeviceNameResolver? nameResolver = null)
        : base(logger, "ReconnectNotifier")
    {
        _log = new LoggingHelper(logger, "ReconnectNotifier");
        // Both optional: without a notification service no toast is shown.
        _notifications = notifications;
        _nameResolver = nameResolver;
    }

    /// <summary>
    /// Stable per-device tag for the reconnect toast, shared by the show site and
    /// <see cref="DismissReconnectingToast"/>, so a repeated toast for the same device replaces
    /// the previous one instead of stacking.
    /// </summary>
    internal static string ReconnectingToastTag(string udid) => "wifi-reconnecting:" + udid;

    public async Task<bool> TryShowReconnectingToastAsync(Device device, CancellationToken cancellationToken)
    {
        // Returning false with no toast shown covers both a missing notification service and an
        // already cancelled token.
        if (_notifications is null || cancellationToken.IsCancellationRequested)
            return false;
        // Title carries the device name when a name resolver is available.
        var title = _nameResolver != null
            ? _nameResolver.BuildTitle(device, "Reconnecting over Wi-Fi…")
            : "Reconnecting over Wi-Fi…";
        // Toast failures are non-critical: any exception, including cancellation during the send,
        // is logged at debug and reported as false instead of being thrown.
        try
        {
            // Tagged per device so the toast can be dismissed later.
            await _notifications.SendInfoNotificationAsync(
                    title,
                    "The Wi-Fi connection dropped briefly — retrying the backup. This can take a few minutes.",
                    NotificationMode.Minor,
                    tag: ReconnectingToastTag(device.Udid),
                    cancellationToken: cancellationToken,
                    device: device)
                .ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogDevice(device, ex, LogLevel.Debug, "Failed to show the Wi-Fi reconnecting toast (non-critical)");
            return false;
        }
    }

    /// <summary>
    /// Uses the same tag as the show site, so it removes only this device's reconnect toast; it
    /// does nothing when no notification service is set.
    /// </summary>
    public void DismissReconnectingToast(string udid)
        => _notifications?.DismissNotification(ReconnectingToastTag(udid));
}
