namespace WeltaVio.Devices.HostInterop.DeviceState.Probing;

/// <summary>
///     Sweeps orphaned DNS-SD registrations; returns the number swept.
/// </summary>
public interface IDnsSdOrphanSweeper
{
    /// <summary>
    /// The returned count is zero when nothing was orphaned.
    /// </summary>
    Task<int> SweepAsync(CancellationToken cancellationToken);
}
