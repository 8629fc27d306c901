using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Resolves the device name shown in notifications and builds notification titles.
/// </summary>
public interface INotificationDeviceNameResolver
{
    /// <summary>
    /// Name used when a device is shown in notifications.
    /// </summary>
    string ResolveDisplayName(Device device);

    /// <summary>
    /// Notification title: the resolved device name combined with suffix.
    /// </summary>
    string BuildTitle(Device device, string suffix);
}
