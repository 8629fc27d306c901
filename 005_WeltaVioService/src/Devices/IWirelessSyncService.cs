using System.Threading;
using WeltaVio.Devices.Contracts;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Service.Devices;

/// <summary>
/// Turns on Wi-Fi sync for a selected device.
/// </summary>
public interface IWirelessSyncService
{
    /// <summary>
    /// Works on one device, chosen by udid. The outcome comes back as a WirelessSyncResult.
    /// </summary>
    Task<WirelessSyncResult> EnableWifiSyncAsync(string udid, CancellationToken cancellationToken);
}
