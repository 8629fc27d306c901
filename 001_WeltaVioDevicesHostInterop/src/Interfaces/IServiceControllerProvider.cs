using System.ServiceProcess;
using ServiceControllerStatus = System.ServiceProcess.ServiceControllerStatus;

namespace WeltaVio.Devices.HostInterop.Interfaces;

/// <summary>
///     Queries the status of Windows services.
/// </summary>
public interface IServiceControllerProvider
{
    /// <summary>
    ///     Current <see cref="ServiceControllerStatus"/> for a Windows service name, or null
    ///     when the service is not installed / cannot be queried.
    /// </summary>
    ServiceControllerStatus? GetServiceStatus(string serviceName);
}
