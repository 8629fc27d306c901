/*
 * Declares one cancellable asynchronous call that initializes the extraction database for a
 * device.
 */
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Interfaces.Orchestration;

public interface IExtractionDatabaseInitializer
{
    Task InitializeExtractionDatabaseAsync(Device device, CancellationToken cancellationToken);
}
