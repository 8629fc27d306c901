/*
 * Builds a Device for a registered device that is not currently connected. It fills missing
 * identity fields with placeholders and takes the connection time from the stored last-present
 * timestamp when one exists.
 */
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Extensions;

internal sealed class DisconnectedDeviceIdentityResolver
{
    private readonly IDeviceRecordStore _recordStore;

    public DisconnectedDeviceIdentityResolver(IDeviceRecordStore recordStore)
    {
        ArgumentNullException.ThrowIfNull(recordStore);
        _recordStore = recordStore;
    }

    public (Device Device, DateTime? LastPresentUtc) Resolve(DeviceRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);

        // A missing record leaves lastPresentUtc null, so ConnectedAt falls back to the
        // registration's creation time and the caller receives null as the second tuple value.
        var record = _recordStore.TryGet(registration.DeviceUdid);
        var lastPresentUtc = record?.LastPresentUtc;
        var device = new Device
        {
            Udid = registration.DeviceUdid,
            DeviceName = Coalesce(registration.DeviceName, $"Device {registration.DeviceUdid[..8]}"),
            DeviceModel = Coalesce(registration.DeviceModel, "Unknown"),
            ProductVersion = Coalesce(registration.ProductVersion, "Unknown"),
            ConnectedAt = lastPresentUtc ?? registration.CreatedAt
        };

        return (device, lastPresentUtc);
    }

    /// <summary>
    /// Treats null, empty and whitespace-only values alike, so a device name of "  " is replaced by
    /// the placeholder.
    /// </summary>
    private static string Coalesce(string value, string placeholder)
    {
        return string.IsNullOrWhiteSpace(value) ? placeholder : value;
    }
}
