/*
 * Async pairing calls for a Device: check whether it is paired, pair it, or ensure it is paired.
 * Each returns a bool and accepts cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Devices.Contracts.Models;
namespace WeltaVio.Core.Interfaces;

public interface IDevicePairingService
{

    Task<bool> IsDevicePairedAsync(Device device, CancellationToken cancellationToken = default);

    Task<bool> PairDeviceAsync(Device device, CancellationToken cancellationToken = default);

    Task<bool> EnsurePairedAsync(Device device, CancellationToken cancellationToken = default);
}
