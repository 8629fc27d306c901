namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Tri-state verdict of a device responsiveness probe.
/// </summary>
public enum DeviceResponsivenessVerdict
{
    /// <summary>
    /// Device no longer reachable at all.
    /// </summary>
    Gone = 0,
    LockdownWedged = 1,
    Ready = 2,
}
