using Microsoft.Extensions.Logging;
using Netimobiledevice;
using Netimobiledevice.Lockdown;
using Netimobiledevice.Plist;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Service.Devices;

/// <summary>
/// Turns on Wi-Fi sync (lockdown <c>com.apple.mobile.wireless_lockdown/EnableWifiConnections</c>)
/// over a USB lockdown session, then reads the flag back: the device, not the write, decides.
/// </summary>
public sealed class WirelessSyncService : ComponentBase, IWirelessSyncService
{
    private const string WirelessLockdownDomain = "com.apple.mobile.wireless_lockdown";
    private const string EnableWifiConnectionsKey = "EnableWifiConnections";

    private readonly IDeviceStateView _stateView;

    public WirelessSyncService(IDeviceStateView stateView, ILogger<WirelessSyncService> logger)
        : base(logger, "WirelessSync")
    {
        _stateView = stateView ?? throw new ArgumentNullException(nameof(stateView));
    }

    public async Task<WirelessSyncResult> EnableWifiSyncAsync(string udid, CancellationToken cancellationToken)
    {
        // The setting can only be written over a USB session.
        if (_stateView.TryGetDevice(udid)?.Transports.Contains(DeviceTransport.Usb) != true)
        {
            LogInfo("Wi-Fi sync for {DeviceUdid} refused: not connected over USB", udid);
            return WirelessSyncResult.NotConnectedViaUsb;
        }

        LockdownClient lockdown;
        try
        {
            lockdown = await Task.Run(() => MobileDevice.CreateUsingUsbmux(udid), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogWarning("Wi-Fi sync for {DeviceUdid}: USB lockdown session failed ({Error})", udid, ex.Message);
            return WirelessSyncResult.NotConnectedViaUsb;
        }

        using (lockdown)
        {
            if (ReadFlag(lockdown) == true)
                return WirelessSyncResult.AlreadyEnabled;

            await lockdown.SetValueAsync(WirelessLockdownDomain, EnableWifiConnectionsKey, new BooleanNode(true))
                .ConfigureAwait(false);

            bool? readBack;
            try
            {
                readBack = ReadFlag(lockdown);
            }
            catch (Exception ex)
            {
                LogWarning("Wi-Fi sync for {DeviceUdid}: written, but the read-back failed ({Error})", udid, ex.Message);
                return WirelessSyncResult.PreconditionUnknownProceed;
            }

            LogInfo("Wi-Fi sync for {DeviceUdid}: EnableWifiConnections reads {Value} after the write", udid, readBack);
            // The device kept it off: the user has to turn it on in the device's own settings.
            return readBack == true ? WirelessSyncResult.Enabled : WirelessSyncResult.RejectedGuideManually;
        }
    }

    private static bool? ReadFlag(LockdownClient lockdown)
        => lockdown.GetValue(WirelessLockdownDomain, EnableWifiConnectionsKey)?.AsBooleanNode()?.Value;
}
