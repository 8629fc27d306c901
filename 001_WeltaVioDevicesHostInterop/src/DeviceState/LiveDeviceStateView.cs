namespace WeltaVio.Devices.HostInterop.DeviceState;

using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Models;

/// <summary>
/// The live device-state view: the <see cref="DeviceWatcher"/> roster and the
/// <see cref="WifiReachabilityReconciler"/> outcome map are assembled by the
/// <see cref="DeviceSnapshotBuilder"/> into snapshots, and membership changes are announced as
/// <see cref="DeviceStateChange"/>s.
///
/// The snapshots are rebuilt on any of three signals: a device-watcher roster change, a completed
/// reconciliation round, or a device-records change.
///
/// A completed backup is forwarded to the watcher through <see cref="NotifyBackupCompleted"/>.
/// </summary>
internal sealed class LiveDeviceStateView : IDeviceStateView, IDeviceStateHost, IAsyncDisposable, IDeviceStateBackupSignal
{
  private readonly DeviceWatcher _watcher;
  private readonly WifiReachabilityReconciler _reconciler;
  private readonly IMdnsDiscovery _mdns;
  private readonly DeviceSnapshotBuilder _builder;
  private readonly IDeviceRecordStore _store;
  private readonly ILogger<LiveDeviceStateView> _log;
  private readonly object _gate = new();
  private int _started;
  private int _disposed;
  private Dictionary<string, DeviceStateSnapshot> _snapshots = new(StringComparer.OrdinalIgnoreCase);

  public LiveDeviceStateView(
    DeviceWatcher watcher,
    WifiReachabilityReconciler reconciler,
    IMdnsDiscovery mdns,
    DeviceSnapshotBuilder builder,
    IDeviceRecordStore store,
    ILogger<LiveDeviceStateView> log)
  {
    _watcher = watcher ?? throw new ArgumentNullException(nameof(watcher));
    _reconciler = reconciler ?? throw new ArgumentNullException(nameof(reconciler));
    _mdns = mdns ?? throw new ArgumentNullException(nameof(mdns));
    _builder = builder ?? throw new ArgumentNullException(nameof(builder));
    _store = store ?? throw new ArgumentNullException(nameof(store));
    _log = log ?? throw new ArgumentNullException(nameof(log));

    _watcher.Changed += OnSignalChanged;                // device roster changed
    _reconciler.RoundCompleted += OnSignalChanged;      // per-device readiness changed (any round)
    _store.RecordsChanged += OnSignalChanged;
  }

  public event EventHandler<DeviceStateChange>? DeviceStateChanged;

  public IReadOnlyList<DeviceStateSnapshot> GetDevices()
  {
    lock (_gate)
      return _snapshots.Values.ToArray();
  }

  public DeviceStateSnapshot? TryGetDevice(string udid)
  {
    if (string.IsNullOrEmpty(udid))
      return null;
    lock (_gate)
      return _snapshots.TryGetValue(udid, out var snapshot) ? snapshot : null;
  }

  public async Task StartAsync(CancellationToken cancellationToken)
  {
    // Only the first call starts anything; later calls return at once, even if the first is still
    // running or failed.
    if (Interlocked.Exchange(ref _started, 1) != 0)
      return;
    _watcher.Start();
    // Browsing starts before the rescan and the reconciler, so Wi-Fi devices can be in the roster
    // before the first reconciliation round.
    await _mdns.StartBrowseAsync(cancellationToken).ConfigureAwait(false);
    await _watcher.RescanAsync(cancellationToken).ConfigureAwait(false);
    _reconciler.Start();
    // The explicit rebuild covers the case where the startup steps raised no signal.
    Rebuild();
  }

  /// <summary>Forwards a completed backup to the device watcher.</summary>
  public void NotifyBackupCompleted(string udid) => _watcher.NotifyBackupCompleted(udid);

  private void OnSignalChanged(object? sender, EventArgs e) => Rebuild();

  private void Rebuild()
  {
    // The snapshot set is built outside the lock from the watcher and reconciler; two concurrent
    // rebuilds can finish in either order, and the later swap wins.
    var fresh = _builder.BuildAll(_watcher.OrderedDevices, _reconciler.LatestOutcomes);
    List<DeviceStateChange>? changes = null;
    lock (_gate)
    {
      // A device leaves when it is no longer in the freshly built set.
      foreach (var gone in _snapshots.Keys.Where(udid => !fresh.ContainsKey(udid)).ToArray())
      {
        // Readiness is dropped for every departed device, so a device that reconnects has to be
        // verified again rather than inherit the old proof.
        _builder.ForgetReadiness(gone);   // always: verification never outlives connectedness
        (changes ??= []).Add(new DeviceStateChange(gone, null, Removed: true));
      }
      foreach (var (udid, snapshot) in fresh)
      {
        // Records compare by value (Transports, a fresh array each build, by its items), so an
        // unchanged rebuild raises no event for that device.
        if (!_snapshots.TryGetValue(udid, out var previous) || !previous.Transports.SequenceEqual(snapshot.Transports)
            || previous != snapshot with { Transports = previous.Transports })
          (changes ??= []).Add(new DeviceStateChange(udid, snapshot, false));
      }
      // The map is replaced rather than mutated, so arrays already returned by GetDevices are
      // unaffected.
      _snapshots = new(fresh, StringComparer.OrdinalIgnoreCase);
    }
    if (changes is null)
      return;
    // Events fire outside the lock; a handler may call GetDevices or TryGetDevice without
    // deadlocking.
    foreach (var change in changes)
      DeviceStateChanged?.Invoke(this, change);
  }

  public async ValueTask DisposeAsync()
  {
    if (Interlocked.Exchange(ref _disposed, 1) != 0)
      return;
    // Handlers are detached first so the components being disposed cannot trigger a rebuild
    // mid-teardown.
    _watcher.Changed -= OnSignalChanged;
    _reconciler.RoundCompleted -= OnSignalChanged;
    _store.RecordsChanged -= OnSignalChanged;
    await _reconciler.DisposeAsync().ConfigureAwait(false);
    await _watcher.DisposeAsync().ConfigureAwait(false);
    // IMdnsDiscovery implementations are also IAsyncDisposable.
    await ((IAsyncDisposable)_mdns).DisposeAsync().ConfigureAwait(false);
    _log.LogInformation("device-state view disposed (dns-sd subprocesses terminated)");
  }
}
