using System.ServiceProcess;
using WeltaVio.Devices.HostInterop.Interfaces;

namespace WeltaVio.Devices.HostInterop;

/// <summary>Reports Windows service statuses with <see cref="ServiceController"/>.</summary>
public class WindowsServiceControllerProvider : IServiceControllerProvider
{
    /// <inheritdoc />
    public ServiceControllerStatus? GetServiceStatus(string serviceName)
    {
        // Never throws: any failure to read the status is reported as null rather than a status
        // value.
        try
        {
            // The controller is disposed on every path; only the status read here may fail for an
            // unknown service name.
            using var services = new ServiceController(serviceName);
            return services.Status;
        }
        catch (InvalidOperationException)
        {
            return null; // unregistered or inaccessible: not a running service.
        }
        catch (Exception)
        {
            return null; // access denied or transient query failure: degraded, not down.
        }
    }
}
