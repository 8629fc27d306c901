/*
 * Async read and update of the ServiceConfiguration; ConfigurationChanged carries a
 * ServiceConfiguration and is declared nullable, so it may have no subscribers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
namespace WeltaVio.Core.Interfaces;

public interface IConfigurationManager
{

    Task<ServiceConfiguration> GetConfigurationAsync(CancellationToken cancellationToken = default);

    Task UpdateConfigurationAsync(ServiceConfiguration configuration, CancellationToken cancellationToken = default);

    event EventHandler<ServiceConfiguration>? ConfigurationChanged;
}
