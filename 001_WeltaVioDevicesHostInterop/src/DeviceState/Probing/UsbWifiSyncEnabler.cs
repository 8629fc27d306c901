using Netimobiledevice;
using Netimobiledevice.Lockdown;
using Netimobiledevice.Plist;

namespace WeltaVio.Devices.HostInterop.DeviceState.Probing;

/// <summary>
/// Sets the lockdown wireless_lockdown / EnableWifiConnections flag over usbmux while the device is
/// usbmux-attached and paired, then reads it back. With the flag false the device does not offer
/// Wi-Fi connections, so enabling it is the precondition for Wi-Fi discovery and TCP access.
/// </summary>
internal static class UsbWifiSyncEnabler
{
    private const string WirelessLockdownDomain = "com.apple.mobile.wireless_lockdown";
    private const string EnableWifiConnectionsKey = "EnableWifiConnections";

    /// <summary>
    /// Sets EnableWifiConnections = true over usbmux and returns the value read back. Runs the
    /// synchronous Netimobiledevice calls on a background thread. Returns false on any failure
    /// (device not attached/paired, transport error) so callers degrade to the unprimed path.
    /// </summary>
    public static async Task<bool> EnableAsync(string udid, CancellationToken cancellationToken)
    {
        try
        {
            // ConfigureAwait(false) is explicit so this method is clearly SynchronizationContext-agnostic.
            using var lockdown = await Task.Run(() => MobileDevice.CreateUsingUsbmux(udid), cancellationToken)
                .ConfigureAwait(false);

            try
            {
                // A rejected write is not fatal; the read-back below decides the result, so a flag
                // that was already true still reports success.
                await lockdown.SetValueAsync(WirelessLockdownDomain, EnableWifiConnectionsKey, new BooleanNode(true))
                    .ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                // Best effort: fall through and read back whatever value is present.
            }

            // A missing value counts as disabled, so the method returns true only when the device
            // confirms the flag is set.
            return lockdown.GetValue(WirelessLockdownDomain, EnableWifiConnectionsKey)?.AsBooleanNode().Value ?? false;
        }
        catch (Exception)
        {
            // Cancellation is swallowed too and reported as false.
            return false;
        }
    }
}
