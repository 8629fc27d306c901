using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Devices.Contracts.Transport;
namespace WeltaVio.Core.Interfaces.Devices;

/// <summary>
/// Service-level device trust operations: trust, untrust, and forget a pairing host identity.
/// </summary>
public interface IDeviceTrustOperations
{
    /// <returns>The trust result.</returns>
    Task<TrustOperationResult> TrustAsync(string udid, CancellationToken cancellationToken);

    /// <returns>The untrust result.</returns>
    Task<UntrustOperationResult> UntrustAsync(string udid, CancellationToken cancellationToken);

    /// <returns>The forget result.</returns>
    Task<ForgetOperationResult> ForgetAsync(string udid, CancellationToken cancellationToken);
}
