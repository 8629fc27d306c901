namespace WeltaVio.Devices.HostInterop.Interfaces;

/// <summary>
///     Tests whether the usbmuxd ListDevices socket accepts a connection and serves
///     a ListDevices response.
/// </summary>
public interface IUsbmuxSocketProbe
{
    /// <summary>
    ///     Probes the socket. Returns a tuple of
    ///     (<c>connected</c>, <c>listDevicesCount</c>, <c>failureReason</c>).
    /// </summary>
    Task<(bool Connected, int ListDevicesCount, string FailureReason)> ProbeAsync(
        CancellationToken cancellationToken = default);
}
