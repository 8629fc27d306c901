using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Models;

namespace WeltaVio.Service.Backup;

/// <summary>
/// Wires <see cref="WifiVersionExchangePinPolicy.IsWifiPinnedToUsb"/> into the Wi-Fi dispatch decision.
/// Reads the durable <c>DeviceRecord.WifiVersionExchangeUnsupportedSinceUtc</c> health marker and returns
/// whether the configured cooldown window is still open.
///
/// <para>Fail-safe direction: this gate biases toward Wi-Fi eligibility (returns <c>false</c>) on ANY read
/// error, so a transient store read failure never vetoes a healthy Wi-Fi path.</para>
/// </summary>
public sealed class WifiAutoDispatchPinGate : IWifiAutoDispatchPinGate
{
    private readonly IDeviceRecordStore _recordStore;
    private readonly ServiceConfiguration _config;
    private readonly Func<DateTime> _clock;

    public WifiAutoDispatchPinGate(
        IDeviceRecordStore recordStore,
        ServiceConfiguration config,
        Func<DateTime> clock)
    {
        _recordStore = recordStore ?? throw new ArgumentNullException(nameof(recordStore));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public bool IsWifiAutoDispatchPinned(string udid)
    {
        // A blank UDID never pins and is not looked up in the store.
        if (string.IsNullOrWhiteSpace(udid))
        {
            return false;
        }

        try
        {
            // A missing record gives a null marker, which reads as not pinned.
            return WifiVersionExchangePinPolicy.IsWifiPinnedToUsb(
                _recordStore.TryGet(udid)?.WifiVersionExchangeUnsupportedSinceUtc,
                _clock(),
                _config.Backup.WiFiVersionExchangePinCooldown);
        }
        catch
        {
            // Bias fail-safe toward Wi-Fi: a marker-read fault must never pin away a possibly-healthy
            // Wi-Fi path.
            return false;
        }
    }
}
