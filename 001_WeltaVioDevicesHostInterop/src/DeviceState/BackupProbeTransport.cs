namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
///     Transport used to reach the device during a backup probe.
/// </summary>
public enum BackupProbeTransport
{
    /// <summary>
    /// Numeric values are fixed and can be persisted or compared.
    /// </summary>
    Wifi = 0,
    Usb = 1,
    Relay = 2,
}
