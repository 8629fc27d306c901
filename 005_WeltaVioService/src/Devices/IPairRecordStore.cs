using System.Collections.Generic;
using System.Security.Principal;
using Netimobiledevice.Lockdown.Pairing;

namespace WeltaVio.Service.Devices;

/// <summary>
/// Enumerates the lockdown pair records present on this host.
/// </summary>
public interface IPairRecordStore
{
    /// <summary>
    /// Returns one entry per pair record found. The list is empty when the host has none.
    /// </summary>
    IReadOnlyList<PairedDeviceMac> GetPairedDeviceMacs();
}
