namespace WeltaVio.Service.Backup;

/// <summary>
/// Decides at dispatch time whether automatic Wi-Fi backup dispatch is withheld for a device.
/// </summary>
public interface IWifiAutoDispatchPinGate
{
    /// <summary>
    /// True means automatic Wi-Fi dispatch is withheld for this UDID.
    /// </summary>
    bool IsWifiAutoDispatchPinned(string udid);
}
