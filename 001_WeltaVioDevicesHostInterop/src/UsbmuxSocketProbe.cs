/*
 * Checks whether the usbmuxd daemon answers by asking it for its device list. Success becomes a
 * connected flag with the device count, and any exception becomes a not-connected result with a
 * reason string, so callers get a tuple rather than an exception.
 */
using Netimobiledevice.Usbmuxd;
using WeltaVio.Devices.HostInterop.Interfaces;

namespace WeltaVio.Devices.HostInterop;

/// <summary>Probes the usbmuxd daemon by enumerating its attached devices over the socket it serves.</summary>
public class UsbmuxSocketProbe : IUsbmuxSocketProbe
{
    /// <inheritdoc />
    public async Task<(bool Connected, int ListDevicesCount, string? FailureReason)> ProbeAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            var devices = await Usbmux.GetDeviceListAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            return (true, devices.Count, null);
        }
        catch (UsbmuxConnectionException ex)
        {
            // A socket-level connection failure gets its own message prefix, which keeps it apart
            // from other probe failures.
            return (false, 0, $"usbmuxd socket connection failed: {ex.Message}");
        }
        catch (Exception ex)
        {
            return (false, 0, $"usbmuxd probe failed: {ex.Message}");
        }
    }
}
