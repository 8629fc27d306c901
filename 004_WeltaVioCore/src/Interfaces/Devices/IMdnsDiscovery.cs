using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace WeltaVio.Core.Interfaces.Devices;

/// <summary>
/// Passive mDNS observer for mobile-device advertisements.
/// </summary>
public interface IMdnsDiscovery : IAsyncDisposable
{
    /// <summary>Starts browsing for mobile-device services.</summary>
    Task StartBrowseAsync(CancellationToken cancellationToken);

    /// <param name="bonjourServiceName">The service name observed earlier.</param>
    /// <returns>The addresses for the service.</returns>
    Task<IReadOnlyList<string>> ResolveAsync(string bonjourServiceName, CancellationToken cancellationToken);

    /// <summary>Raised after a service appeared or disappeared.</summary>
    event EventHandler<MdnsServiceChange> ServiceChanged;
}
