using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Single-shot, read-only probe that checks a device and compresses the verdict to a tri-state.
/// </summary>
public interface IDeviceResponsivenessProbe
{
    /// <param name="udid">Device UDID.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<DeviceResponsivenessVerdict> ProbeAsync(string udid, CancellationToken cancellationToken);
}
