using System.Collections.Generic;
namespace WeltaVio.Core.Interfaces.Devices;

/// <summary>
/// Pair-record authority: names the devices that have a pair record.
/// </summary>
public interface IPairRecordAuthority
{
    /// <summary>
    /// Lists only devices that have a pair record.
    /// </summary>
    IReadOnlyList<PairedDevice> GetPairedDevices();

    /// <summary>
    /// True only when a pair record exists for the UDID.
    /// </summary>
    bool IsPaired(string udid);
}
