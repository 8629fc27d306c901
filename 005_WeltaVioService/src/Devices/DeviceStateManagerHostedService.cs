using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Devices;

namespace WeltaVio.Service.DeviceStateHosting;

/// <summary>
/// Owns the lifetime of the host's one device-state host (watcher, Wi-Fi reconciler and the
/// snapshot view that AddDeviceState registers): starts it with the service and disposes it at
/// shutdown, which also ends its helper processes.
/// </summary>
public sealed class DeviceStateManagerHostedService : ComponentBase, IHostedService
{
    private readonly IDeviceStateHost _host;

    public DeviceStateManagerHostedService(IDeviceStateHost host, ILogger<DeviceStateManagerHostedService> logger)
        : base(logger, "DeviceStateHost")
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _host.StartAsync(cancellationToken).ConfigureAwait(false);
            LogInfo("Device state host started");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The service still serves backups already on disk when device detection cannot start.
            LogException(ex, "Device state host failed to start; devices will not be detected");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _host.DisposeAsync().ConfigureAwait(false);
        LogInfo("Device state host stopped");
    }
}
