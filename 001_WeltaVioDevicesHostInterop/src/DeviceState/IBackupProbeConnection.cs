using Netimobiledevice.Lockdown;

namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
///     A lockdown connection used by a backup probe.
/// </summary>
internal interface IBackupProbeConnection : IDisposable
{
    /// <summary>
    /// Owned by the connection; disposing the connection ends its use.
    /// </summary>
    LockdownServiceProvider Lockdown { get; }
}
