using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Ambient per-request carrier of the connected device's context, read by repositories and handlers on the same async chain.
/// </summary>
public interface IDeviceContextAccessor
{
    /// <summary>
    /// Set at request start so repositories and handlers on the same async chain share one device
    /// context.
    /// </summary>
    DeviceContext Current { get; set; }
}
