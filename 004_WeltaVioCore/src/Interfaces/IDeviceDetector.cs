/*
 * Raises connect, disconnect and identity-refreshed events carrying DeviceEventArgs. Callers start
 * and stop it asynchronously, query the connected devices, and can ask it to invalidate or rescan.
 * It is IDisposable, so its owner must dispose it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Devices.Contracts.Models;
namespace WeltaVio.Core.Interfaces;

public interface IDeviceDetector : IDisposable
{

    event EventHandler<DeviceEventArgs>? DeviceConnected;

    event EventHandler<DeviceEventArgs>? DeviceDisconnected;

    /// <summary>
    /// Raised after cached device enrichment changes and the snapshot should be rebroadcast.
    /// </summary>
    event EventHandler<DeviceEventArgs>? DeviceIdentityRefreshed;

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Device>> GetConnectedDevicesAsync(CancellationToken cancellationToken = default);

    Task InvalidateAsync(CancellationToken cancellationToken = default);

    Task RescanAsync(CancellationToken cancellationToken = default);
}
