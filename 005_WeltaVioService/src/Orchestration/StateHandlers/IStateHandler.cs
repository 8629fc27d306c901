/*
 * Asynchronous handler that acts on a device context and receives the state manager it may use.
 */
using WeltaVio.Core.Interfaces.Orchestration;

namespace WeltaVio.Service.Orchestration.StateHandlers;

public interface IStateHandler
{
    Task HandleAsync(DeviceContext context, IDeviceStateManager stateManager, CancellationToken cancellationToken);
}
