using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Devices.Contracts.Enums;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Devices.Contracts.IPC.Messages.Responses;

/// <summary>
/// Answers <see cref="Requests.GetAppleAvailabilityRequest"/> with what the service currently
/// knows -- the same probe <c>ServicePairingRemediationHost</c> gates on at service authority.
/// Without it the service's own pairing blocking prompt still composes fine, but the next
/// Troubleshoot classification misses it (e.g. reads <c>NoDevice</c>) and shows the wrong dialog.
/// </summary>
[MessageContract]
public class GetAppleAvailabilityResponse : ResponseBase
{
    /// <summary>
    /// The health state read at request time; Troubleshoot classifies from it, so a stale value
    /// leads to the wrong dialog.
    /// </summary>
    public UsbmuxdHealthState State { get; set; }

    /// <summary>What <c>DescribeWindowsVersion</c> composed -- already quoting shell operators,
    /// now computed at its intended authority (same producer, real answer).</summary>
    public string? WindowsVersion { get; set; }

    /// <summary>
    /// Nullable, so "not counted" stays distinct from a real count of zero.
    /// </summary>
    public int? AppleUsbDeviceCount { get; set; }

    /// <summary>
    /// Nullable for the same reason as AppleUsbDeviceCount; compare the two to see whether the mux
    /// sees every Apple USB device.
    /// </summary>
    public int? MuxDeviceCount { get; set; }

    /// <summary>Observed <see cref="TrustState"/> counts for the connections the monitor has
    /// classified.</summary>
    public Dictionary<TrustState, int> TrustCounts { get; set; }
}
