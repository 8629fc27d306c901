using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Persists the current lifecycle's in-memory timings and metrics so they survive if the device disappears before backup success.
/// </summary>
public interface IStateTimingsFlusher
{
    /// <summary>
    /// Call before the device can vanish; unflushed timings are lost otherwise.
    /// </summary>
    Task FlushAsync(DeviceContext context, CancellationToken cancellationToken = default);
}
