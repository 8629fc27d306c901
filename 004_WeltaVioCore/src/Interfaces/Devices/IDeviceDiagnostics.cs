/*
 * Async, cancellable diagnostic reads for one device: identity over USB by UDID or over Wi-Fi by
 * hostname and identifier, a wireless lockdown dump, and a pair-and-escrow validation report.
 */
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Devices.Contracts.Diagnostics;
namespace WeltaVio.Core.Interfaces.Devices;

/// <summary>
/// Diagnostic reads of device identity, wireless lockdown state, and pair validation.
/// </summary>
public interface IDeviceDiagnostics
{
    Task<DeviceIdentityReport> ReadIdentityUsbAsync(string udid, CancellationToken cancellationToken);

    Task<DeviceIdentityReport> ReadIdentityWifiAsync(string hostname, string identifier, CancellationToken cancellationToken);

    Task<WirelessLockdownDump> DumpWirelessLockdownAsync(string udid, CancellationToken cancellationToken);

    Task<PairValidationReport> ValidatePairAndEscrowAsync(string udid, CancellationToken cancellationToken);
}
