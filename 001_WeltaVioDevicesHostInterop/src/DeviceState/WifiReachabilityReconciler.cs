using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
using WeltaVio.Devices.HostInterop.DeviceState.Probing;

namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
/// Converges on "what is actually reachable on WiFi sync right now". Every
/// round: rescan the watcher, refresh the advertised mDNS services, run the
/// USB capture sweep, then run the reach phase over the probeable devices.
/// Bounded loop + on-demand <see cref="RunOnceAsync"/> for the pair-import path.
/// </summary>
internal sealed class WifiReachabilityReconciler : IAsyncDisposable
{
    // Pause between rounds, keeping background load sparse.
    private static readonly TimeSpan RoundPause = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Default length of the mDNS re-enumeration window; the test-only constructor argument
    /// overrides it.
    /// </summary>
    private const int DefaultReenumerateWindowMs = 1500;

    // Re-browse-and-publish window per round.
    private readonly int _reenumerateWindowMs;

    private readonly DeviceWatcher _watcher;
    private readonly MdnsResolver _mdns;
    private readonly UsbCapturePhase _capture;
    private readonly WifiReachPhase _reach;
    private readonly ILogger _log;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;
    private bool _disposed;
    /// <summary>
    /// Volatile because the loop replaces it from a worker thread while callers read
    /// LatestOutcomes; readers see a whole dictionary, never a partly built one.
    /// </summary>
    private volatile IReadOnlyDictionary<string, WifiReachOutcome> _latest =
        new Dictionary<string, WifiReachOutcome>(StringComparer.OrdinalIgnoreCase);

    public WifiReachabilityReconciler(
        DeviceWatcher watcher,
        IDeviceRecordStore store,
        MdnsResolver mdns,
        WifiReachabilityProber prober,
        IPairRecordAuthority pairRecords,
        IBackupActivitySignal backupActivity,
        Func<DateTime> utcNow,
        ILogger<WifiReachabilityReconciler> log,
        int? reenumerateWindowMsForTest = null)
    {
        _watcher = watcher ?? throw new ArgumentNullException(nameof(watcher));
        _mdns = mdns ?? throw new ArgumentNullException(nameof(mdns));
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(prober);
        ArgumentNullException.ThrowIfNull(pairRecords);
        ArgumentNullException.ThrowIfNull(backupActivity);
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // The same clock goes to both phases, so their timestamps share one source.
        Func<DateTime> clock = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
        _reenumerateWindowMs = reenumerateWindowMsForTest ?? DefaultReenumerateWindowMs;
        _capture = new UsbCapturePhase(store, clock, log);
        _reach = new WifiReachPhase(store, mdns, prober, pairRecords, backupActivity, clock, log);
    }

    /// <summary>Latest per-device outcomes (last completed round). May be empty.</summary>
    public IReadOnlyDictionary<string, WifiReachOutcome> LatestOutcomes => _latest;

    /// <summary>Raised after each completed round.</summary>
    public event EventHandler? RoundCompleted;

    public void Start()
    {
        // Calling Start again is a no-op; only one loop task is ever created.
        _loop ??= Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        // A cancel that lands during a round or the pause ends the loop through the catch blocks;
        // this check covers a cancel between them.
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                await RunOnceAsync(_cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Only cancellation stops the loop; any other exception is logged and the next
                // round still runs after the pause.
                break;
            }
            catch (Exception ex)
            {
                // An unexpected throw must never kill the loop — log and retry next round.
                _log.LogWarning("wifi-reconcile: round failed ({Error}: {Message})", ex.GetType().Name, ex.Message);
            }

            try
            {
                await Task.Delay(RoundPause, _cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// One full reconcile round: rescan, sweep USB captures, reach-round. Shared
    /// with the pair-import handler.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, WifiReachOutcome>> RunOnceAsync(
        CancellationToken cancellationToken)
    {
        // The order matters: rescan, then mDNS, then capture, then reach. Capture can change
        // stored names, and reach must see them in the same round.
        await _watcher.RescanAsync(cancellationToken).ConfigureAwait(false);

        // Fresh advertised-service data first, so the capture sweep and the
        // reach round both work from the same settled view.
        await _mdns.ReenumerateAdvertisedAsync(_reenumerateWindowMs, cancellationToken)
            .ConfigureAwait(false);

        IReadOnlyList<DeviceWatcher.DeviceView> devices = _watcher.OrderedDevices;
        await _capture.RunAsync(devices, cancellationToken).ConfigureAwait(false);

        // Probeable is the set of devices reporting a WiFi transport at rescan time; a device
        // captured this round over USB only is probed once it shows up on WiFi.
        HashSet<string> probeable = new(
            devices.Where(d => d.Transports.Contains(DeviceTransport.Wifi)).Select(d => d.Udid),
            StringComparer.OrdinalIgnoreCase);

        IReadOnlyDictionary<string, WifiReachOutcome> outcomes =
            await _reach.RunAsync(probeable, cancellationToken).ConfigureAwait(false);

        // Outcomes are published before RoundCompleted fires, so handlers that read LatestOutcomes
        // see this round's result.
        _latest = outcomes;
        // RunOnceAsync is also called from the pair-import path, so the event can fire from either
        // caller and rounds may overlap.
        RoundCompleted?.Invoke(this, EventArgs.Empty);
        return outcomes;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before cancelling, so a second DisposeAsync returns early and never
        // disposes the token source twice.
        _disposed = true;
        _cts.Cancel();
        if (_loop is not null)
        {
            try
            {
                await _loop.ConfigureAwait(false);
            }
            catch
            {
                // Already logged in the loop.
            }
        }

        // The source is disposed only after the loop has finished, so the loop never touches a
        // disposed token.
        _cts.Dispose();
    }
}
