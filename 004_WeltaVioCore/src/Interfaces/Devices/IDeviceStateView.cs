using System;
using System.Collections.Generic;
using WeltaVio.Devices.Contracts.Models;
namespace WeltaVio.Core.Interfaces.Devices;

/// <summary>
/// Read-only view of the service device-state aggregate.
/// </summary>
public interface IDeviceStateView
{
    /// <returns>A snapshot of every visible device.</returns>
    IReadOnlyList<DeviceStateSnapshot> GetDevices();

    /// <returns>The device's snapshot, or <c>null</c> when unknown.</returns>
    DeviceStateSnapshot? TryGetDevice(string udid);

    /// <summary>Raised after any snapshot-relevant change.</summary>
    event EventHandler<DeviceStateChange> DeviceStateChanged;
}
