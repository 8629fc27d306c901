/*
 * Holds, per device UDID, a Stateless state machine together with its device and context, tracks a
 * last-access time, and must be disposed.
 */
using Stateless;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Interfaces.Orchestration;

public interface IStateMachineRepository : IDisposable
{
    void Store(string udid, StateMachine<DeviceState, DeviceTrigger> machine, Device device, DeviceContext context);
    (StateMachine<DeviceState, DeviceTrigger> stateMachine, DateTime lastAccess)? GetStateMachine(string udid);
    Device? GetDevice(string udid);
    DeviceContext? GetContext(string udid);
    void UpdateLastAccess(string udid);
    void Remove(string udid);
    bool Contains(string udid);
    IReadOnlyCollection<DeviceState> GetAllStates();
}
