using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Netimobiledevice.Usbmuxd;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Transport;
using WeltaVio.Devices.HostInterop.DeviceState.Diagnostics;

namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
/// Connection-event-driven USB usbmux device watcher and the single authority
/// for the iDevice ADD/REMOVE stream. Subscribes once at app start via
/// <see cref="Netimobiledevice.Usbmuxd.UsbmuxdConnectionMonitor.WatchAsync"/>
/// -- the native ADD/REMOVE event union. The polled reconcile lane
/// (<see cref="RescanAsync"/>) feeds the same ADD/REMOVE correlation so missed
/// events still converge; that poll is the backstop, NOT the primary
/// detection path.
///
/// Flap suppression: an ADD is committed immediately (fail-fast), a REMOVE
/// waits one grace window in the eviction sweep; an ADD inside the window
/// cancels it. An ADD for the SAME udid on the SAME transport under a new
/// DeviceId (a usbmux DeviceId re-shuffle, not a distinct device) supersedes
/// the older entry so a single canonical DeviceId remains. Two genuinely
/// distinct physical devices never self-supersede -- they differ by UDID. The
/// grace is <see cref="GracePeriod"/>, widened to
/// <see cref="PostBackupGracePeriod"/> while a post-backup window is open.
/// </summary>
internal sealed class DeviceWatcher : IAsyncDisposable
{
    private readonly ILogger _log;
    private readonly LoggingHelper _deviceLog;
    private readonly Func<DateTime> _utcNow;
    private readonly Func<bool> _diagnosticsEnabled;
    private readonly IDeviceChurnDiagnostics _churn;

    // Test seams: swap the Usbmux.GetDeviceListAsync poll for a scripted
    // device list, and the grace-sweep real-time delay for an injectable
    // task. suppressRealMonitor skips the real UsbmuxdConnectionMonitor/Start
    // path so a unit test can drive HandleUsbmuxEvent deterministically.
    private readonly bool _suppressRealMonitor;
    private readonly UsbmuxdConnectionMonitor _monitor;
    private readonly Func<CancellationToken, Task<List<UsbmuxdDevice>>> _pollDeviceList;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    // The one authority. Cancelled on dispose; owns subscription lifetime.
    private readonly CancellationTokenSource _cts = new();
    private Task? _pump;

    private readonly ConcurrentDictionary<long, Entry> _devices = new();

    // REMOVEs awaiting eviction: deviceId -> UTC time the REMOVE arrived.
    private readonly ConcurrentDictionary<long, DateTime> _pendingRemoval = new();

    // Per-device post-backup grace WINDOW. Keyed by lockdown udid (the backup
    // path's identity), not the usbmux DeviceId (distinct per connection
    // type). The window's END passing is the signal to resume normal
    // detection.
    private readonly ConcurrentDictionary<string, DateTime> _postBackupGraceUntil =
        new(StringComparer.OrdinalIgnoreCase);

    private long _recoveredCount;
    private bool _disposed;

    /// <summary>
    /// Sweep delay used when no post-backup window is open (steady state).
    /// </summary>
    internal static readonly TimeSpan GracePeriod = TimeSpan.FromMilliseconds(2000);

    /// <summary>
    /// Sweep delay used while a post-backup grace window is open for the
    /// pending device's udid. It is the window's WIDTH; the window's END
    /// passing reverts the watcher to <see cref="GracePeriod"/> (detection
    /// resumes, never stops).
    /// </summary>
    internal static readonly TimeSpan PostBackupGracePeriod = TimeSpan.FromMilliseconds(20000);

    /// <summary>Raised whenever the device topology changed. Fires on every device add/evict transition
    /// (including reconcile recovery) so listeners recompute.</summary>
    public event EventHandler? Changed;

    /// <summary>Count of entries this watcher recovered via the reconcile poll. <see cref="Interlocked.Read(ref long)"/> on read.</summary>
    public long RecoveredCount => Interlocked.Read(ref _recoveredCount);

    public DeviceWatcher(
        ILogger log,
        Func<DateTime> utcNow,
        IDeviceChurnDiagnostics? churn = null,
        Func<bool>? diagnosticsEnabled = null,
        bool suppressRealMonitorForTest = false,
        Func<CancellationToken, Task<List<UsbmuxdDevice>>>? pollDeviceListForTest = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // The delay seam takes the sweep's cancellation token, so disposal ends pending sweeps.
        _delay = delay ?? Task.Delay;
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _deviceLog = new LoggingHelper(log, nameof(DeviceWatcher));
        _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
        _churn = churn ?? NullChurnDiagnostics.Instance;
        _diagnosticsEnabled = diagnosticsEnabled ?? (static () => false);
        _suppressRealMonitor = suppressRealMonitorForTest;
        // With no seam, the real usbmux device list is polled.
        _pollDeviceList = pollDeviceListForTest ?? ((ct) => Usbmux.GetDeviceListAsync("", null, ct));

        if (!_suppressRealMonitor)
        {
            // The error callback logs only; the dispose path cancels and
            // calls Stop() to end the watch.
            _monitor = new UsbmuxdConnectionMonitor(
                ex => _log.LogError(
                    "usbmux monitor error: {Error}: {Message}",
                    ex.GetType().Name, ex.Message));
        }
    }

    /// <summary>
    /// Subscribes to <see cref="UsbmuxdConnectionMonitor.WatchAsync"/> -- the
    /// native ADD/REMOVE event stream -- and pumps events into the watcher on
    /// a fire-and-forget background task. Must be called once at app start
    /// before consumers read <see cref="OrderedDevices"/>/<see cref="Changed"/>.
    /// </summary>
    public void Start()
    {
        // With the suppress flag set, Start does nothing; events then arrive only through
        // HandleUsbmuxEventForTest and the poll.
        if (_suppressRealMonitor || _monitor is null)
        {
            return;
        }

        _monitor.Start();
        _pump = Task.Run(PumpAsync);
        _log.LogInformation("usbmux watch started (subscribed to UsbmuxdConnectionMonitor.WatchAsync)");
    }

    private async Task PumpAsync()
    {
        try
        {
            // Each event is handled inline on the pump task, so handlers and Changed subscribers
            // run on that background thread.
            await foreach (var ev in _monitor.WatchAsync(_cts.Token).ConfigureAwait(false))
            {
                HandleEvent(ev);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown: dispose cancels _cts.
        }
        catch (Exception ex)
        {
            // Genuine fault: logged and swallowed so this fire-and-forget
            // background task never surfaces as an unobserved task exception.
            _log.LogError(
                "usbmux watch pump terminated: {Error}: {Message}",
                ex.GetType().Name, ex.Message);
        }
    }

    /// <summary>
    /// Test seam: exercises the same ADD/REMOVE correlation logic
    /// <see cref="PumpAsync"/> drives from live <c>WatchAsync()</c> events,
    /// with no subprocess or socket involved.
    /// </summary>
    internal void HandleUsbmuxEventForTest(UsbmuxdConnectionEvent ev) => HandleEvent(ev);

    /// <summary>
    /// The sole writer of the post-backup grace window. Callable from any
    /// thread; while the window is open, REMOVEs for this udid wait
    /// <see cref="PostBackupGracePeriod"/> instead of <see cref="GracePeriod"/>
    /// before eviction.
    /// </summary>
    public void NotifyBackupCompleted(string udid)
    {
        // A null or empty udid opens no window.
        if (string.IsNullOrEmpty(udid))
        {
            return;
        }

        // Re-notifying moves the window end forward from now, to now plus 20000ms; it never
        // shortens it.
        var through = _utcNow() + PostBackupGracePeriod;
        _postBackupGraceUntil[udid] = through;
        _log.LogInformation(
            "post-backup grace opened for {Udid} until {Until:O} ({GraceMs}ms) -- absorbing AMDS re-advertise churn",
            udid, through, PostBackupGracePeriod.TotalMilliseconds);
    }

    private void HandleEvent(UsbmuxdConnectionEvent ev)
    {
        var d = ev.Device;
        var udid = d.Serial;
        // Decode NetworkAddress for the Entry; not gated by the diagnostics flag.
        var ip = NetworkAddressDecoder.Decode(d.NetworkAddress);
        var now = _utcNow();
        var raise = false;

        switch (ev.EventType)
        {
            case UsbmuxdConnectionEventType.Attach:
                _deviceLog.LogDeviceUdid(
                    udid, LogLevel.Information,
                    "usbmux attach transport={Transport} deviceId={DeviceId}",
                    TransportNameMapping.ToLabel(d.ConnectionType), d.DeviceId);
                // Clearing the pending mark first means an ADD inside the grace window cancels an
                // eviction already scheduled for this DeviceId.
                _pendingRemoval.TryRemove(d.DeviceId, out _);
                // The duplicate check runs before the new entry is stored, so the entry being kept
                // is never compared against itself.
                SupersedeStaleTransportEntry(udid, d.ConnectionType, d.DeviceId, now);
                // Overwriting resets FirstSeen to now, even when the same DeviceId re-attaches.
                _devices[d.DeviceId] = new Entry(udid, d.ConnectionType, d.DeviceId, ip, now);
                raise = true;
                break;

            case UsbmuxdConnectionEventType.Detach:
                _deviceLog.LogDeviceUdid(
                    udid, LogLevel.Information,
                    "usbmux detach transport={Transport} deviceId={DeviceId}",
                    TransportNameMapping.ToLabel(d.ConnectionType), d.DeviceId);
                // A detach for an id that is not being tracked is ignored, so it cannot leave a
                // pending mark with no entry.
                if (_devices.ContainsKey(d.DeviceId))
                {
                    // TryAdd keeps the first REMOVE time, so repeated detaches never push eviction
                    // further out.
                    _pendingRemoval.TryAdd(d.DeviceId, now);
                    ScheduleEvictionSweep(udid, now);
                }

                break;

            // Paired events carry no topology change.
            case UsbmuxdConnectionEventType.Paired:
                break;
        }

        if (raise)
        {
            RaiseChanged();
        }
    }

    /// <summary>
    /// Reconcile poll (the backstop lane; WatchAsync is the authority, this
    /// catches events lost by the stream): diffs a Usbmux.GetDeviceListAsync
    /// snapshot against the live dictionary and feeds it through the
    /// edge-triggered correlation path.
    /// </summary>
    public async Task<long> RescanAsync(CancellationToken cancellationToken)
    {
        List<UsbmuxdDevice> polled;
        try
        {
            polled = await _pollDeviceList(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(
                "usbmux reconcile poll failed: {Error}: {Message}",
                ex.GetType().Name, ex.Message);
            // A failed poll counts as zero recovered and changes no state. Cancellation still
            // reaches the caller.
            return 0;
        }

        return ReconcileFromPoll(polled, _utcNow());
    }

    /// <summary>
    /// Test seam: feeds a scripted poll result through the same
    /// edge-triggered correlation logic <see cref="RescanAsync"/> uses, with
    /// no subprocess or socket involved.
    /// </summary>
    internal long ReconcileFromPoll(
        IReadOnlyList<UsbmuxdDevice> polled,
        DateTime now)
    {
        ArgumentNullException.ThrowIfNull(polled);

        // The ids are collected before any change, so missing devices are judged only against this
        // snapshot.
        var polledIds = new HashSet<long>();
        foreach (var d in polled)
        {
            polledIds.Add(d.DeviceId);
        }

        long recovered = 0;
        bool raise = false;
        foreach (var d in polled)
        {
            // A device that shows up in the poll always cancels any pending REMOVE, even one that
            // is already present.
            _pendingRemoval.TryRemove(d.DeviceId, out _);
            if (!_devices.ContainsKey(d.DeviceId))
            {
                var ip = NetworkAddressDecoder.Decode(d.NetworkAddress);
                SupersedeStaleTransportEntry(d.Serial, d.ConnectionType, d.DeviceId, now);
                _devices[d.DeviceId] = new Entry(d.Serial, d.ConnectionType, d.DeviceId, ip, now);
                Interlocked.Increment(ref _recoveredCount);
                recovered++;
                raise = true;
                _log.LogInformation(
                    "usbmux reconcile: recovered {Udid} transport={Transport} deviceId={DeviceId} (live stream missed this ADD)",
                    d.Serial, TransportNameMapping.ToLabel(d.ConnectionType), d.DeviceId);
            }
        }

        // Every tracked id missing from the snapshot becomes pending with TryAdd, so an earlier
        // REMOVE time is kept. Nothing is evicted before its grace lapses.
        foreach (var present in _devices.Keys.ToArray())
        {
            if (!polledIds.Contains(present))
            {
                _pendingRemoval.TryAdd(present, now);
            }
        }

        // A poll also sweeps, so expired entries are evicted even when no timed sweep fires.
        if (EvictExpiredPending(now))
        {
            raise = true;
        }

        if (raise)
        {
            RaiseChanged();
        }

        return recovered;
    }

    private void ScheduleEvictionSweep(string udid, DateTime now)
    {
        // The delay is picked from the udid's window at the time of the REMOVE. The sweep itself
        // re-checks each pending entry's grace against its own timestamp, so an early sweep only
        // skips entries that are not yet due.
        var sweepDelay = IsPostBackupWindowOpen(udid, now) ? PostBackupGracePeriod : GracePeriod;
        // Fire-and-forget: SweepAfterAsync catches its own cancellation, and the sweep runs on
        // whatever thread finishes the delay.
        _ = SweepAfterAsync(sweepDelay);
    }

    private async Task SweepAfterAsync(TimeSpan delay)
    {
        try
        {
            await _delay(delay, _cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Sweep aborted by DisposeAsync cancelling _cts (not a failure).
            return;
        }

        SweepExpiredPending(_utcNow());
    }

    /// <summary>Test seam: directly drives the eviction sweep with an explicit
    /// "now", bypassing the wall-clock grace delay that's awkward to test deterministically.</summary>
    internal void SweepExpiredPendingForTest(DateTime now) => SweepExpiredPending(now);

    private void SweepExpiredPending(DateTime now)
    {
        if (EvictExpiredPending(now))
        {
            RaiseChanged();
        }
    }

    /// <summary>
    /// The edge-triggered correlation core: walks <see cref="_pendingRemoval"/>
    /// and, per entry, evicts ONLY when BOTH (a) no ADD arrived for it via
    /// <see cref="HandleEvent"/>/<see cref="ReconcileFromPoll"/> (either of
    /// those removes it from pending first) AND (b) its grace window has lapsed.
    /// Returns true when at least one entry was evicted.
    /// </summary>
    private bool EvictExpiredPending(DateTime now)
    {
        // Lapsed windows are pruned first, so the grace lookups below only see windows that are
        // still open.
        PruneExpiredPostBackupGrace(now);

        bool evicted = false;
        foreach (var kv in _pendingRemoval.ToArray())
        {
            // The entry may already be gone (superseded or removed elsewhere); then the udid is
            // null, the post-backup check is false and the steady grace applies.
            _devices.TryGetValue(kv.Key, out var pendingEntry);
            var postBackupOpen = IsPostBackupWindowOpen(pendingEntry?.Udid, now);
            var grace = postBackupOpen ? PostBackupGracePeriod : GracePeriod;

            // Eviction needs the REMOVE to have been pending for at least the grace. Example:
            // REMOVE at 10:00:00.000 with steady grace 2000ms; a sweep at 10:00:01.500 skips it,
            // one at 10:00:02.000 evicts it.
            if (now - kv.Value < grace)
            {
                continue;
            }

            // The pending mark is cleared even when the device entry is already gone, so orphaned
            // pending ids never linger.
            _pendingRemoval.TryRemove(kv.Key, out _);
            if (_devices.TryRemove(kv.Key, out var entry))
            {
                evicted = true;
                _log.LogInformation(
                    "usbmux reconcile: evicted {Udid} transport={Transport} deviceId={DeviceId} (no re-ADD within {GraceMs}ms grace window)",
                    entry.Udid, TransportNameMapping.ToLabel(entry.ConnectionType), kv.Key, grace.TotalMilliseconds);
                LogGraceDecision(entry.Udid, entry.ConnectionType, kv.Key, grace, postBackupOpen, kv.Value, now);
            }
        }

        return evicted;
    }

    /// <summary>
    /// A usbmux DeviceId re-shuffle is the SAME physical device re-ADDed under
    /// a new DeviceId, not a distinct device. Any other entry with this UDID
    /// on the SAME transport and a DIFFERENT DeviceId is a stale duplicate of
    /// THIS ADD; evicting it prevents a single physical encounter from being
    /// recorded twice.
    /// </summary>
    private void SupersedeStaleTransportEntry(string udid, UsbmuxdConnectionType connectionType, long keepDeviceId, DateTime now)
    {
        // A snapshot is iterated so entries can be removed during the loop. TryRemove decides the
        // winner if another thread removes the same key.
        foreach (var kv in _devices.ToArray())
        {
            if (kv.Key == keepDeviceId)
            {
                continue;
            }

            var existing = kv.Value;
            // Only the same transport is superseded. The same udid on USB and on the network is
            // kept as two entries.
            if (existing.ConnectionType == connectionType
                && string.Equals(existing.Udid, udid, StringComparison.OrdinalIgnoreCase)
                && _devices.TryRemove(kv.Key, out var stale))
            {
                // A superseded entry is taken out of pending too, so a later sweep cannot log a
                // second eviction for it.
                _pendingRemoval.TryRemove(kv.Key, out _);
                _churn.RecordSupersession(udid, now);
                LogReadvertiseGap(udid, connectionType, existing.FirstSeen, now, kv.Key, keepDeviceId);
                _log.LogDebug(
                    "usbmux: superseded stale {Udid} transport={Transport} deviceId={OldDeviceId} (re-advertised as {NewDeviceId})",
                    udid, TransportNameMapping.ToLabel(connectionType), kv.Key, keepDeviceId);
            }
        }
    }

    /// <summary>
    /// Logs the re-advertise gap (prior -> new advertise, computed from the
    /// superseded Entry's <c>FirstSeen</c>) plus <c>GetChurn</c>'s rolling-
    /// window re-advertise count in one diagnostics line. Only the log line is
    /// gated by <see cref="_diagnosticsEnabled"/>; no decision depends on it.
    /// </summary>
    private void LogReadvertiseGap(
        string udid,
        UsbmuxdConnectionType connectionType,
        DateTime priorAdvertise,
        DateTime now,
        long oldDeviceId,
        long newDeviceId)
    {
        if (!_diagnosticsEnabled())
        {
            return;
        }

        var gapMs = GapComputation.GapMilliseconds(priorAdvertise, now);
        var snapshot = _churn.GetChurn(udid, now);
        _log.LogInformation(
            "[CHURN] {Udid} transport={Transport} re-advertised deviceId {OldDeviceId}->{NewDeviceId}; re-advertise gap {GapMs}ms; rolling churn {RecentCount} re-advertises in last {WindowMin}min",
            udid, TransportNameMapping.ToLabel(connectionType), oldDeviceId, newDeviceId,
            gapMs, snapshot.RecentSupersessionCount, (int)DeviceChurnDiagnostics.CorrelationWindow.TotalMinutes);
    }

    /// <summary>
    /// Is a post-backup grace window still active for this udid at
    /// <paramref name="now"/>? The window's END passing reverts the watcher to
    /// the steady-state <see cref="GracePeriod"/> on the very next sweep.
    /// </summary>
    private bool IsPostBackupWindowOpen(string? udid, DateTime now) =>
        udid is not null
        && _postBackupGraceUntil.TryGetValue(udid, out var through)
        && now < through;

    /// <summary>
    /// Emits the CHURN grace-decision log line -- eviction, which grace window
    /// applied (steady vs post-backup), and the grace window length. Gated by
    /// the diagnostics flag at log time only.
    /// </summary>
    private void LogGraceDecision(
        string udid,
        UsbmuxdConnectionType connectionType,
        long deviceId,
        TimeSpan grace,
        bool postBackupOpen,
        DateTime pendingSince,
        DateTime now)
    {
        if (!_diagnosticsEnabled())
        {
            return;
        }

        _log.LogInformation(
            "[CHURN] evicted {Udid} transport={Transport} deviceId={DeviceId} under {GraceKind} grace ({GraceMs}ms); post-backup window {PostBackupState}; pending for {PendingMs}ms",
            udid, TransportNameMapping.ToLabel(connectionType), deviceId,
            postBackupOpen ? "POST-BACKUP" : "steady", grace.TotalMilliseconds,
            postBackupOpen ? "OPEN" : "closed", (long)(now - pendingSince).TotalMilliseconds);
    }

    /// <summary>
    /// Best-effort cleanup of lapsed windows.
    /// </summary>
    private void PruneExpiredPostBackupGrace(DateTime now)
    {
        foreach (var kv in _postBackupGraceUntil.ToArray())
        {
            if (now >= kv.Value)
            {
                _postBackupGraceUntil.TryRemove(kv.Key, out _);
            }
        }
    }

    /// <summary>Device snapshot for consumers: entries grouped by udid (case-insensitive), each group
    /// folded into one <see cref="DeviceView"/>, sorted by udid.</summary>
    public IReadOnlyList<DeviceView> OrderedDevices =>
        _devices.Values
            .GroupBy(e => e.Udid, StringComparer.OrdinalIgnoreCase)
            .Select(DeviceView.FromEntries)
            .OrderBy(v => v.Udid, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// The handler is invoked synchronously on the thread that caused the change: the pump, a sweep
    /// continuation or a RescanAsync caller.
    /// </summary>
    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    public async ValueTask DisposeAsync()
    {
        // This flag is not synchronized, so concurrent DisposeAsync calls are not serialized.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancel comes first, so the pump and any pending sweep delays end before the monitor is
        // stopped and disposed.
        _cts.Cancel();

        if (_monitor is not null)
        {
            try
            {
                _monitor.Stop();
            }
            catch
            {
                // Best-effort stop during shutdown.
            }
        }

        if (_pump is not null)
        {
            try
            {
                await _pump.ConfigureAwait(false);
            }
            catch
            {
                // The pump already logs its own faults.
            }
        }

        if (_monitor is not null)
        {
            await _monitor.DisposeAsync().ConfigureAwait(false);
        }

        _cts.Dispose();
    }

    /// <summary>One device as consumers see it. Transport is deliberately NOT part of the device
    /// identity: a device may appear on several transports, so it can carry several DeviceId values.
    /// Surfaces the union of every attached transport and the USB entry's IP when known.</summary>
    internal sealed record DeviceView(
            string Udid,
            IReadOnlyList<DeviceTransport> Transports,
            long DeviceId,
            string? Ip)
    {
        /// <summary>Deterministic fold of entries into a view. Test-visible so the fold/transport/ip
        /// mapping can be proven without a live watcher. Precondition:
        /// <paramref name="entries"/> all share one udid (callers group).</summary>
        internal static DeviceView FromEntries(IEnumerable<Entry> entries)
        {
            // Sorting by connection type makes list[0] deterministic when there is no USB entry.
            var list = entries.OrderBy(e => e.ConnectionType).ToList();
            var transports = list.Select(e => MapTransport(e.ConnectionType))
                .Distinct()
                .OrderBy(t => t)
                .ToArray();
            var usb = list.FirstOrDefault(e => e.ConnectionType == UsbmuxdConnectionType.Usb);
            // An IP is surfaced only from a USB entry; "(none)" is mapped to null.
            var ip = usb is not null && usb.Ip != "(none)" ? usb.Ip : null;
            // A USB entry's DeviceId is preferred; otherwise the lowest connection type's entry is
            // used.
            var did = (usb ?? list[0]).DeviceId;
            return new DeviceView(list[0].Udid, transports, did, ip);
        }

        /// <summary>Native mapping lives here so the Netimobiledevice dependency stays out of Core.</summary>
        private static DeviceTransport MapTransport(UsbmuxdConnectionType connectionType) => connectionType switch
        {
            UsbmuxdConnectionType.Usb => DeviceTransport.Usb,
            _ => DeviceTransport.Network  // UsbmuxdConnectionType.Network & Unknown
        };
    }

    private sealed class NullChurnDiagnostics : IDeviceChurnDiagnostics
    {
        public static readonly NullChurnDiagnostics Instance = new();

        public void RecordSupersession(string udid, DateTime atUtc)
        {
        }

        public DeviceChurnSnapshot GetChurn(string udid, DateTime nowUtc) => DeviceChurnSnapshot.Empty;
    }

    internal sealed record Entry(
        string Udid,
        UsbmuxdConnectionType ConnectionType,
        long DeviceId,
        string Ip,
        DateTime FirstSeen);
}
