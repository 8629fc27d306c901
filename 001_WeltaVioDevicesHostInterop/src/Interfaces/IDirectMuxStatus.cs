using System.Collections.Generic;

namespace WeltaVio.Devices.HostInterop.Interfaces;

/// <summary>
///     Lightweight view of the direct-USB mux's serving state.
/// </summary>
public interface IDirectMuxStatus
{
    /// <summary>True when the direct-USB mux is serving.</summary>
    bool IsServing { get; }

    /// <summary>Snapshot of UDIDs attached through the direct path.</summary>
    IReadOnlyCollection<string> AttachedUdids { get; }
}
