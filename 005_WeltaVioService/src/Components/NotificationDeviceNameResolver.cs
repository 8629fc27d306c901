using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Components;

/// <summary>
/// Naming for operational notifications and their email copy: the stored identity first,
/// <see cref="Device.DeviceName"/> only as a fallback, both normalized for persistence.
/// </summary>
public sealed class NotificationDeviceNameResolver : INotificationDeviceNameResolver
{
    private readonly IDeviceRecordStore _recordStore;

    public NotificationDeviceNameResolver(IDeviceRecordStore recordStore)
    {
        _recordStore = recordStore ?? throw new ArgumentNullException(nameof(recordStore));
    }

    public string? ResolveDisplayName(Device device)
    {
        ArgumentNullException.ThrowIfNull(device, nameof(device));

        // Null when there is no stored record or it has no name.
        string? stored = _recordStore.TryGet(device.Udid)?.DeviceName;
        string? safe = DeviceDisplayName.NormalizeIdentityForPersistence(stored);
        // The stored name takes priority even when the live DeviceName differs; null only when
        // both normalize to null.
        return safe ?? DeviceDisplayName.NormalizeIdentityForPersistence(device.DeviceName);
    }

    public string BuildTitle(Device device, string suffix)
    {
        string? name = ResolveDisplayName(device);
        // For example, "Phone" with suffix "Backup done" gives "Phone — Backup done"; with no
        // usable name only the suffix is used.
        return name is null ? suffix : name + " — " + suffix;
    }
}
