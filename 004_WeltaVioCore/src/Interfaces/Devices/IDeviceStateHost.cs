using System;
using System.Threading;
using System.Threading.Tasks;
namespace WeltaVio.Core.Interfaces.Devices;

/// <summary>
/// Service lifecycle extension implemented by the async device host.
/// </summary>
public interface IDeviceStateHost : IAsyncDisposable
{
    /// <summary>
    /// Starts the host.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken);
}
