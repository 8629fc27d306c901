using System.Net;
using Shared.Environment;

namespace WeltaVio.Service.Infrastructure;

/// <summary>Chooses the loopback port the service binds.</summary>
public static class PortHelper
{
    /// <summary>The purpose the per-user default port is derived from.</summary>
    internal const string ServicePortPurpose = "service";

    /// <summary>
    /// The environment override (<c>WeltaVio_PORT</c>) wins, then the configured port; a value outside
    /// 1–65535 counts as unset. With neither, the port is the one derived for this user and workspace
    /// (<see cref="EnvironmentalTruth.PortFor(string)"/>), so two users on one machine get different ports.
    /// </summary>
    public static int GetConfiguredPort(int? envPort, int? configPort)
    {
        if (IsUsable(envPort))
            return envPort!.Value;
        if (IsUsable(configPort))
            return configPort!.Value;
        return EnvironmentalTruth.PortFor(ServicePortPurpose);
    }

    private static bool IsUsable(int? port) => port is > IPEndPoint.MinPort and <= IPEndPoint.MaxPort;
}
