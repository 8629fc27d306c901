using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.Devices.Contracts.Presentation;

/// <summary>
/// The contract's own picture of the device roster's connection-biased identity ordering,
/// so a host and the CLI present <c>list</c>/<c>show</c> without each re-implementing —
/// and therefore quietly diverging on — the sort.
/// </summary>
/// <remarks>
/// Connection is this contract's own notion of a device <em>here</em> — tethered over USB,
/// reachable on Wi-Fi sync, or both — and that is what the ordering is keyed on: the devices
/// a consumer can act on right now are the ones it is most likely after, so they lead.
/// </remarks>
public static class DeviceRosterOrdering
{
    /// <summary>
    /// Orders <paramref name="devices"/> connection-biased, then by device name, then by
    /// <see cref="DeviceInfo.Udid">UDID</see> — three tiers, not a tie-break's worth. The
    /// <see cref="DeviceInfo.Udid">UDID</see> rung is what keeps two devices with the same
    /// name in a stable order instead of whatever order they arrived in.
    /// </summary>
    /// <param name="devices">The materialized roster, in whatever order it arrived.</param>
    /// <returns>
    /// A fresh list in presentation order. Null entries are the caller's to filter — they have
    /// no defined position this ordering could honestly give them.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="devices"/> itself is null. An empty roster here is an answer
    /// rather than a fault, while a null enumerable is a broken caller.
    /// </exception>
    public static List<DeviceInfo> ForPresentation(IEnumerable<DeviceInfo> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);

        // Descending puts connected (true) ahead of disconnected (false). Names compare
        // case-insensitively, so "Phone" and "phone" tie and fall to the UDID rung, which compares
        // ordinally for a deterministic result. Only entries with identical UDIDs still keep
        // arrival order. An empty roster yields an empty list.
        return devices
            .OrderByDescending(d => d.IsConnected)
            .ThenBy(d => d.DeviceName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.Udid, StringComparer.Ordinal)
            .ToList();
    }
}
