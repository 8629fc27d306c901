namespace WeltaVio.Devices.HostInterop.DeviceState.Diagnostics;

/// <summary>
///     Result kind of resolving a UDID.
/// </summary>
internal enum UdidResolutionKind
{
    /// <summary>
    /// Ambiguous means more than one match; callers must not pick one.
    /// </summary>
    Resolved = 0,
    NotFound = 1,
    Ambiguous = 2,
}
