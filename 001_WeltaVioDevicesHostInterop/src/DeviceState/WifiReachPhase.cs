using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.HostInterop.DeviceState.Probing;

namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
/// The reach round of a reconcile: for every device seen on Wi-Fi, find its address (the mDNS
/// resolution of its stored Bonjour name, else the last address that worked), check that lockdown
/// listens there, ask it which device it is and whether it accepts the host's pair record, and
/// keep what was learnt on the device record. A device whose backup is running is not probed.
/// </summary>
internal sealed class WifiReachPhase
{
    private const int PortProbeTimeoutMs = 1000;

    private readonly IDeviceRecordStore _store;
    private readonly MdnsResolver _mdns;
    private readonly WifiReachabilityProber _prober;
    private readonly IPairRecordAuthority _pairRecords;
    private readonly IBackupActivitySignal _backupActivity;
    private readonly Func<DateTime> _utcNow;
    private readonly ILogger _log;

    public WifiReachPhase(
        IDeviceRecordStore store,
        MdnsResolver mdns,
        WifiReachabilityProber prober,
        IPairRecordAuthority pairRecords,
        IBackupActivitySignal backupActivity,
        Func<DateTime> utcNow,
        ILogger log)
    {
        _store = store;
        _mdns = mdns;
        _prober = prober;
        _pairRecords = pairRecords;
        _backupActivity = backupActivity;
        _utcNow = utcNow;
        _log = log;
    }

    public async Task<IReadOnlyDictionary<string, WifiReachOutcome>> RunAsync(
        HashSet<string> probeable, CancellationToken cancellationToken)
    {
        var outcomes = new Dictionary<string, WifiReachOutcome>(StringComparer.OrdinalIgnoreCase);
        foreach (var udid in probeable)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var record = _store.TryGet(udid);
            if (_backupActivity.IsBackupInFlight(udid))
            {
                // A probe must not compete with the running backup for the device's lockdown.
                outcomes[udid] = new WifiReachOutcome(record?.LastIp, false, null, HeldByBackup: true);
                continue;
            }
            outcomes[udid] = await ReachAsync(udid, record, cancellationToken).ConfigureAwait(false);
        }
        return outcomes;
    }

    private async Task<WifiReachOutcome> ReachAsync(string udid, DeviceRecord? record, CancellationToken cancellationToken)
    {
        var resolved = new List<string>();
        if (!string.IsNullOrEmpty(record?.BonjourName))
        {
            try
            {
                resolved.AddRange(await _mdns.ResolveAsync(
                    MdnsResolver.InstanceNameFromFullServiceName(record.BonjourName), cancellationToken).ConfigureAwait(false));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogDebug("wifi-reach: {Udid} mDNS resolve failed ({Error})", udid, ex.Message);
            }
        }
        var candidates = resolved.Append(record?.LastIp).OfType<string>().Distinct().ToArray();
        foreach (var ip in candidates)
        {
            if (await _prober.ProbePortAsync(ip, PortProbeTimeoutMs, cancellationToken).ConfigureAwait(false)
                != WifiReachabilityProber.TcpProbeOutcome.Open)
            {
                continue;
            }
            var identity = await _prober.ProbeIdentityAndTrustAsync(ip, udid, cancellationToken).ConfigureAwait(false);
            // Another phone may answer at a reused address: only the device itself counts.
            if (identity is null || !string.Equals(identity.ClaimedUdid, udid, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            Remember(udid, record, ip, resolved.Contains(ip), identity.Trusted);
            _log.LogDebug("wifi-reach: {Udid} reachable at {Ip} (trusted={Trusted})", udid, ip, identity.Trusted);
            return new WifiReachOutcome(ip, true, identity.Trusted, HeldByBackup: false);
        }
        return new WifiReachOutcome(record?.LastIp, false, null, HeldByBackup: false);
    }

    /// <summary>
    /// Keeps the working address and times. A host pair record the device no longer accepts
    /// marks the Wi-Fi trust stale from the first round that saw it.
    /// </summary>
    private void Remember(string udid, DeviceRecord? record, string ip, bool viaMdns, bool trusted)
    {
        var now = _utcNow();
        var current = record ?? new DeviceRecord { Udid = udid };
        _store.UpsertSilent(current with
        {
            LastIp = ip,
            LastWifiReachableUtc = now,
            LastResolvedUtc = viaMdns ? now : current.LastResolvedUtc,
            LastVerifiedUtc = trusted ? now : current.LastVerifiedUtc,
            WifiTrustStaleSinceUtc = trusted || !_pairRecords.IsPaired(udid)
                ? null
                : current.WifiTrustStaleSinceUtc ?? now,
        });
    }
}
