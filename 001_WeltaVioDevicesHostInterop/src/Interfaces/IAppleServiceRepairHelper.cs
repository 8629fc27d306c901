namespace WeltaVio.Devices.HostInterop.Interfaces;

/// <summary>
///     Repairs the Apple Mobile Device Service.
/// </summary>
public interface IAppleServiceRepairHelper
{
    /// <summary>Attempts the repair; returns true on success.</summary>
    Task<bool> TryRepairAsync(CancellationToken cancellationToken = default);
}
