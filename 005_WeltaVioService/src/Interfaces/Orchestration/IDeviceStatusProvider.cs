using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Interfaces.Orchestration;

public interface IDeviceStatusProvider
{
    DeviceState GetCurrentState(Device device);
    /// <summary>
    /// When the device's state machine entered its current state.
    /// Returns null when no state entry has been recorded yet.
    /// </summary>
    DateTime? GetStateEntryTime(Device device);
    Task<DeviceStatus> GetDeviceStatus(Device device);
    /// <summary>
    /// Context is returned untyped; callers must know the concrete type to use it.
    /// </summary>
    object GetDeviceContext(Device device);
    /// <summary>
    /// Takes a cancellation token because history is loaded asynchronously.
    /// </summary>
    Task<IReadOnlyList<BackupHistoryEntry>> GetBackupHistoryAsync(Device device, CancellationToken cancellationToken);
}
