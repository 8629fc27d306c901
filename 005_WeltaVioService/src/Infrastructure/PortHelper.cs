using Shared.Environment;

namespace WeltaVio.Service.Infrastructure;

/// <summary>Chooses the loopback port the service binds.</summary>
public static class PortHelper
{
    /// <summary>The purpose the per-user default port is derived from (the shell derives the same one).</summary>
    internal const string ServicePortPurpose = "service";

    /// <summary>
    /// The environment override (<c>WeltaVio_PORT</c>) wins, then the configured port; with neither, the
    /// port derived for this user and workspace (<see cref="EnvironmentalTruth.PortFor(string)"/>), so two
    /// users on one machine get different ports and the shell finds the same one.
    /// </summary>
    public static int GetConfiguredPort(int? envPort, int? configPort)
        => envPort ?? configPort ?? EnvironmentalTruth.PortFor(ServicePortPurpose);
}
