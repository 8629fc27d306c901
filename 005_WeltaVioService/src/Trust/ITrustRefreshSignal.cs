namespace WeltaVio.Service.Trust;

/// <summary>
/// Process-level signal raised when stale escrow is detected on a paired device,
/// so that subscribers can trigger a pair refresh.
/// </summary>
public interface ITrustRefreshSignal
{
    /// <summary>
    /// Raised when stale escrow has been detected for a device.
    /// </summary>
    event EventHandler<StaleEscrowDetectedArgs>? StaleEscrowDetected;

    /// <summary>
    /// Fires StaleEscrowDetected.
    /// </summary>
    /// <param name="udid">Device UDID with stale escrow.</param>
    /// <param name="isUsbAlreadyPresent">True if the device is connected over USB; false if wireless.</param>
    void NotifyStaleEscrow(string udid, bool isUsbAlreadyPresent);
}
