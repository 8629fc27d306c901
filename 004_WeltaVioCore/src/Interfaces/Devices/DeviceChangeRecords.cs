using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Core.Interfaces.Devices;

/// <summary>
/// A change to an observed device's state: a new or re-sighted snapshot, or
/// the device's departure. The service keys its merge on <see cref="Udid"/>.
/// </summary>
/// <param name="Udid">The device UDID.</param>
/// <param name="Snapshot">The new snapshot; null when <see cref="Removed"/>.</param>
/// <param name="Removed">True for a departure record, false for an upsert.</param>
public sealed record DeviceStateChange(
    string Udid,
    DeviceStateSnapshot? Snapshot,
    bool Removed);

/// <summary>
/// A change to an observed mDNS service—a type it has seen, now seen or
/// gone stale. The service keys its merge on <see cref="ServiceName"/>.
/// </summary>
/// <param name="ServiceName">The mDNS service type or EA bundle ID.</param>
/// <param name="Removed">True for removal, false for a new sighting.</param>
public sealed record MdnsServiceChange(
    string ServiceName,
    bool Removed);
