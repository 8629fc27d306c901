using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Recovers a device whose in-progress state was left stuck.
/// </summary>
public interface INpsSemaphoreGuard
{
    /// <summary>
    /// Resets the device's in-progress state when it was left stuck.
    /// </summary>
    void RecoverIfStuck(Device device);
}
