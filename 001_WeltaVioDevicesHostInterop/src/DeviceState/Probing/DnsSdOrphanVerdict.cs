namespace WeltaVio.Devices.HostInterop.DeviceState.Probing;

/// <summary>
///     Verdict on a DNS-SD registration examined by the orphan sweeper.
/// </summary>
public enum DnsSdOrphanVerdict
{
    /// <summary>
    /// Only OrphanedAndOurs marks a registration as one to remove.
    /// </summary>
    NotOurServiceType = 0,
    ParentAlive = 1,
    OrphanedAndOurs = 2,
}
