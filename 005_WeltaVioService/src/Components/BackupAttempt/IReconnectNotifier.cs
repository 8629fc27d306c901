using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// Reconnect-toast notification seam for a backup exchange.
/// </summary>
internal interface IReconnectNotifier
{
    /// <summary>
    /// Shows the "Reconnecting" toast for a stall- or sleep-driven reconnect. Returns false when the
    /// notification could not be sent.
    /// </summary>
    Task<bool> TryShowReconnectingToastAsync(Device device, CancellationToken cancellationToken);

    /// <summary>
    /// Dismisses the reconnect toast for the given device.
    /// </summary>
    void DismissReconnectingToast(string udid);
}
