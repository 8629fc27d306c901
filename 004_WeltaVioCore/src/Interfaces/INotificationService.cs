using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
namespace WeltaVio.Core.Interfaces;

/// <summary>
/// Surfaces background-operation feedback per <see cref="NotificationMode"/>.
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// The mode decides how the notification is surfaced; the device is optional context.
    /// </summary>
    Task SendInfoNotificationAsync(string title, string message, NotificationMode mode, CancellationToken cancellationToken = default, Device? device = null);

    /// <summary>
    /// Variant that accepts a notification tag for coalescing.
    /// </summary>
    Task SendInfoNotificationAsync(string title, string message, NotificationMode mode, string tag, CancellationToken cancellationToken = default, Device? device = null);

    /// <summary>
    /// Error counterpart of SendInfoNotificationAsync, without a coalescing tag.
    /// </summary>
    Task SendErrorNotificationAsync(string title, string message, NotificationMode mode, CancellationToken cancellationToken = default, Device? device = null);

    /// <summary>
    /// Checks the cooldown for the given event type and device.
    /// </summary>
    bool CheckCooldown(string eventType, string deviceUdid, int cooldownMinutes);

    /// <summary>
    /// Removes a toast with the given tag from the notification center if it is still present.
    /// </summary>
    void DismissNotification(string tag);

    /// <summary>
    /// Clears the last surfaced timestamp for one event type, so its next notification is not throttled.
    /// </summary>
    void ResetCooldown(string eventType);
}
