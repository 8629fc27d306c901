using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;

namespace WeltaVio.Service.Trust;

/// <summary>
/// Singleton re-trust event bus. Raises <see cref="StaleEscrowDetected"/> when a stale escrow /
/// lost-trust condition is reported for a device.
/// </summary>
public sealed class TrustRefreshSignal : ComponentBase, ITrustRefreshSignal
{
    /// <summary>Raised whenever a stale-escrow / lost-trust condition is detected for a device.</summary>
    public event EventHandler<StaleEscrowDetectedArgs>? StaleEscrowDetected;

    /// <summary>Creates the singleton re-trust bus.</summary>
    /// <param name="logger">Logger.</param>
    public TrustRefreshSignal(ILogger<TrustRefreshSignal> logger)
        : base(logger, "Trust Refresh Signal")
    {
    }

    /// <inheritdoc />
    public void NotifyStaleEscrow(string udid, bool isUsbAlreadyPresent)
    {
        // A null or empty udid is dropped silently: nothing is logged and no event is raised.
        if (string.IsNullOrEmpty(udid)) return;
        LogWarning("Stale-escrow / lost-trust detected for {DeviceUdid} (USB already present: {UsbPresent}) — raising re-trust signal",
            udid, isUsbAlreadyPresent);
        // Handlers run synchronously on the caller's thread, so a handler that throws propagates
        // out of NotifyStaleEscrow to whoever reported the condition.
        StaleEscrowDetected?.Invoke(this, new StaleEscrowDetectedArgs(udid, isUsbAlreadyPresent));
    }
}
