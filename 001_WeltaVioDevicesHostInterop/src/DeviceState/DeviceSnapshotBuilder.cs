using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
/// Folds the watcher roster, the latest Wi-Fi reach outcomes, the device records, the host's pair
/// records and the backup-activity signal into one <see cref="DeviceStateSnapshot"/> per device.
/// </summary>
internal sealed class DeviceSnapshotBuilder
{
    private readonly IDeviceRecordStore _store;
    private readonly IPairRecordAuthority _pairRecords;
    private readonly BackupReadinessEvaluator _readiness;
    private readonly IBackupActivitySignal _backupActivity;
    private readonly Func<DateTime> _utcNow;
    private static readonly TimeSpan PresenceResolution = TimeSpan.FromMinutes(1);

    public DeviceSnapshotBuilder(
        IDeviceRecordStore store,
        IPairRecordAuthority pairRecords,
        BackupReadinessEvaluator readiness,
        IBackupActivitySignal backupActivity,
        Func<DateTime> utcNow)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _pairRecords = pairRecords ?? throw new ArgumentNullException(nameof(pairRecords));
        _readiness = readiness ?? throw new ArgumentNullException(nameof(readiness));
        _backupActivity = backupActivity ?? throw new ArgumentNullException(nameof(backupActivity));
        _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
    }

    public IReadOnlyDictionary<string, DeviceStateSnapshot> BuildAll(
        IReadOnlyList<DeviceWatcher.DeviceView> devices,
        IReadOnlyDictionary<string, WifiReachOutcome> outcomes)
    {
        var now = _utcNow();
        var result = new Dictionary<string, DeviceStateSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in devices)
        {
            var record = MarkPresent(device.Udid, now);
            outcomes.TryGetValue(device.Udid, out var reach);
            var usb = device.Transports.Contains(DeviceTransport.Usb);
            var wifi = device.Transports.Contains(DeviceTransport.WiFi);
            // A backup in flight holds a Wi-Fi device present even when a probe could not reach it.
            var held = wifi && (reach?.HeldByBackup == true || _backupActivity.IsBackupInFlight(device.Udid));
            var reachable = usb || reach?.IsReachableNow == true || held;
            var trust = TrustOf(device.Udid, record, reach);
            result[device.Udid] = new DeviceStateSnapshot
            {
                Udid = device.Udid,
                BonjourName = record.BonjourName,
                DeviceName = record.DeviceName,
                DeviceModel = record.DeviceModel,
                ProductVersion = record.ProductVersion,
                Transports = device.Transports,
                Connectivity = usb && wifi ? DeviceConnectivity.Both
                    : usb ? DeviceConnectivity.Usb
                    : held ? DeviceConnectivity.WifiHeld
                    : DeviceConnectivity.WiFi,
                Ip = reach?.Ip ?? device.Ip ?? record.LastIp,
                IsReachableNow = reachable,
                IsWifiPresenceHeld = held,
                LastPresentUtc = record.LastPresentUtc,
                Trust = trust,
                Readiness = _readiness.Track(device.Udid, device.Transports, reachable, trust),
                WifiBackupUnsupported = record.WifiVersionExchangeUnsupportedSinceUtc is not null,
            };
        }
        return result;
    }

    /// <summary>
    /// Keeps on the device record when the device was last present (what a disconnected device
    /// shows as last seen), written at most once a minute so a steady device does not churn the
    /// store or its snapshot.
    /// </summary>
    private DeviceRecord MarkPresent(string udid, DateTime now)
    {
        var record = _store.TryGet(udid) ?? new DeviceRecord { Udid = udid };
        if (record.LastPresentUtc is { } last && now - last < PresenceResolution)
            return record;
        record = record with { LastPresentUtc = now };
        _store.UpsertSilent(record);
        return record;
    }

    /// <summary>Verification never outlives connectedness: a departed device starts over.</summary>
    public void ForgetReadiness(string udid) => _readiness.Forget(udid);

    /// <summary>
    /// What the device itself answered over Wi-Fi this round decides; otherwise the last trust the
    /// records kept (Trust writes Trusted, Untrust Declined); otherwise a pair record on the host.
    /// </summary>
    private TrustState TrustOf(string udid, DeviceRecord? record, WifiReachOutcome? reach)
    {
        if (reach?.Trusted is bool answered)
            return answered ? TrustState.Trusted : TrustState.Untrusted;
        if (record?.Trust is TrustState.Trusted or TrustState.Untrusted)
            return record.Trust;
        return _pairRecords.IsPaired(udid) ? TrustState.Trusted : TrustState.Unknown;
    }
}
