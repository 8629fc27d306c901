using Microsoft.Extensions.Logging;
using Netimobiledevice;
using Netimobiledevice.Lockdown;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
using System.Collections.Concurrent;

namespace WeltaVio.Service.Components;

/// <summary>
/// Service implementation of the device detector — a consumer of the shared device-state view
/// (<see cref="IDeviceStateView"/>), NOT a transport subscriber.
///
/// What it owns: the service's presentation layer — enrichment (lockdown identity, registry) and
/// the service's 0↔1 "present to consumers" semantics (transports edge/events).
///
/// What it does NOT own: the merged present-set, or the WiFi↔USB transport bookkeeping — those are
/// the transports' + host store's responsibility.
/// </summary>
public sealed class MobileDeviceDetector : ComponentBase, IDeviceDetector, IDisposable
{
    /// <summary>
    /// Read-only view of the merged present-set; this class never mutates it, it only reacts to its
    /// changes and enumerates it on start.
    /// </summary>
    private readonly IDeviceStateView _stateView;
    private readonly IDeviceRegistry _deviceRegistry;
    /// <summary>
    /// Bumped on every eviction; a read that started under an older value may return its result but
    /// must not write it into the identity cache.
    /// </summary>
    private int _cacheGeneration;
    private readonly Func<string, ILogger, LockdownClient> _openUsbmux;
    /// <summary>
    /// When null, identity is read over USB lockdown through the usbmux factory; a non-null value
    /// replaces that read in both the cached path and the upgrade path.
    /// </summary>
    private readonly Func<string, ILogger, CancellationToken, Task<Device?>>? _readIdentity;
    private bool _subscribed;
    private bool _isDisposed;
    private const string WirelessLockdownDomain = "com.apple.mobile.wireless_lockdown";
    private const string EnableWifiConnectionsKey = "EnableWifiConnections";

    /// <summary>
    /// Last transport reported as connected per udid. A udid absent here means consumers consider
    /// it gone, so the next present snapshot raises DeviceConnected.
    /// </summary>
    private readonly Dictionary<string, DeviceTransport> _connectEdgeTransports = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Udids whose USB identity (with a serial) has already been delivered; it gates the
    /// WiFi-&gt;USB re-enrichment so it runs at most once per USB presence.
    /// </summary>
    private readonly HashSet<string> _usbEnrichedUdids = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Device> _identityCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One shared lockdown read per udid, so concurrent builds for the same device do not open
    /// several usbmux sessions.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<Device?>> _inFlightReads = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last logged failure reason per udid, used only to suppress repeated identical warnings; it
    /// is cleared on success and on disconnect.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _identityReadFailures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _connectEdgeTransports and _usbEnrichedUdids together, since the edge decision and
    /// the enrichment claim read both.
    /// </summary>
    private readonly object _lock = new();

    public event EventHandler<DeviceEventArgs>? DeviceConnected;

    public event EventHandler<DeviceEventArgs>? DeviceDisconnected;

    public event EventHandler<DeviceEventArgs>? DeviceIdentityRefreshed;

    public MobileDeviceDetector(IDeviceStateView stateView, IDeviceRegistry deviceRegistry,
        ILogger<MobileDeviceDetector> logger)
        : this(stateView, deviceRegistry, logger,
            (udid, log) => MobileDevice.CreateUsingUsbmux(udid: udid, logger: log)) { }

    internal MobileDeviceDetector(IDeviceStateView stateView, IDeviceRegistry deviceRegistry,
        ILogger<MobileDeviceDetector> logger, Func<string, ILogger, LockdownClient> openUsbmux,
        Func<string, ILogger, CancellationToken, Task<Device?>>? readIdentity = null)
        : base(logger, "Detector")
    {
        _stateView = stateView ?? throw new ArgumentNullException(nameof(stateView));
        _deviceRegistry = deviceRegistry ?? throw new ArgumentNullException(nameof(deviceRegistry));
        _openUsbmux = openUsbmux ?? throw new ArgumentNullException(nameof(openUsbmux));
        _readIdentity = readIdentity;
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);

        if (_subscribed)
        {
            LogWarning("Device monitoring is already running");
            return Task.CompletedTask;
        }

        // Subscribe BEFORE seeding: any change racing the eager enumeration below arrives as a
        // correctly-ordered event instead of a stale overwrite.
        _stateView.DeviceStateChanged += OnDeviceStateChanged;
        _subscribed = true;
        LogInfo("Device monitoring started (subscribed to device-state view)");

        // Eager adopt: the present-set already holds devices seen before this subscriber started.
        // Events never replay history, so without this the service would stay deaf to every device
        // connected before it started.
        foreach (DeviceStateSnapshot snapshot in _stateView.GetDevices())
        {
            // A snapshot with no transports counts as absent, the same rule OnDeviceStateChanged
            // applies.
            if (snapshot.Transports.Count <= 0)
            {
                continue;
            }

            // Fire-and-forget: a blocking lockdown read here would stall the start.
            _ = RaiseConnectedAsync(snapshot, cancellationToken);
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        LogInfo("Stopping device monitoring");
        Unsubscribe();
        return Task.CompletedTask;
    }

    public Task InvalidateAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        EvictAll();
        return Task.CompletedTask;
    }

    public Task RescanAsync(CancellationToken cancellationToken = default)
    {
        // Push-only presence: there is no poll to cancel. The contract survives as an
        // identity-refresh directive — the lockdown cache is evicted so the next view change
        // re-reads identity.
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        EvictAll();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clears the per-device USB identity cache and bumps the generation so any in-flight or
    /// already-returned tasks from before this moment cannot repopulate the cache when they
    /// complete.
    /// </summary>
    private void EvictAll()
    {
        Interlocked.Increment(ref _cacheGeneration);
        _identityCache.Clear();
    }

    public async Task<IReadOnlyList<Device>?> GetConnectedDevicesAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_isDisposed, this);

        List<Device> result = [];
        foreach (DeviceStateSnapshot snapshot in _stateView.GetDevices())
        {
            if (snapshot.Transports.Count == 0)
            {
                continue;
            }

            Device device = await BuildConnectedDeviceAsync(snapshot, cancellationToken).ConfigureAwait(false);
            result.Add(device);
        }

        return result;
    }

    // ---- reaction ----

    private async void OnDeviceStateChanged(object? sender, DeviceStateChange change)
    {
        try
        {
            DeviceStateSnapshot? snapshot = change.Snapshot;
            // A removal, a null snapshot or an empty transport set all count as a disconnect.
            bool present = !change.Removed && snapshot is not null && snapshot.Transports.Count > 0;

            if (present)
            {
                await RaiseConnectedAsync(snapshot!, CancellationToken.None).ConfigureAwait(false);
                // Runs after the connect so that a first-time USB connect has already claimed
                // _usbEnrichedUdids and this call returns without a second lockdown read.
                await MaybeRefreshIdentityOnUsbUpgradeAsync(snapshot!, CancellationToken.None).ConfigureAwait(false);
            }
            else
            {
                RaiseDisconnected(change.Udid);
            }
        }
        catch (Exception ex)
        {
            LogException(ex, "Error handling device-state change for {DeviceUdid}", change.Udid);
        }
    }

    /// <summary>
    /// Raises the service-side "device connected" event on the 0↔1 presence transition — a device
    /// newly present, or WiFi→USB. Already-present refreshes are suppressed.
    /// </summary>
    private async Task RaiseConnectedAsync(DeviceStateSnapshot snapshot, CancellationToken cancellationToken)
    {
        // USB wins when both transports are present, so a USB+WiFi snapshot counts as USB.
        DeviceTransport effectiveTransport = snapshot.Transports.Contains(DeviceTransport.USB)
            ? DeviceTransport.USB
            : DeviceTransport.WiFi;

        bool connectEdge;
        lock (_lock)
        {
            // Edge rules: an unknown udid or WiFi->USB raises; USB->WiFi and same-transport
            // repeats do not, but the stored transport is still updated so a later WiFi->USB
            // raises again.
            connectEdge = !_connectEdgeTransports.TryGetValue(snapshot.Udid, out DeviceTransport previous)
                || (previous == DeviceTransport.WiFi && effectiveTransport == DeviceTransport.USB);
            _connectEdgeTransports[snapshot.Udid] = effectiveTransport;
        }

        if (!connectEdge)
        {
            return;
        }

        Device device = await BuildConnectedDeviceAsync(snapshot, cancellationToken).ConfigureAwait(false);

        // Only a USB build with a real serial claims enrichment; a WiFi-only or identity-less
        // build leaves the upgrade path free to retry.
        if (device.Transport == DeviceTransport.USB && !string.IsNullOrWhiteSpace(device.SerialNumber))
        {
            lock (_lock)
            {
                _usbEnrichedUdids.Add(snapshot.Udid);
            }
        }

        LogInfo(device, "Device connected");
        DeviceConnected?.Invoke(this, new DeviceEventArgs { Device = device });
    }

    private async Task MaybeRefreshIdentityOnUsbUpgradeAsync(DeviceStateSnapshot snapshot, CancellationToken cancellationToken)
    {
        if (!snapshot.Transports.Contains(DeviceTransport.USB))
        {
            return;
        }

        lock (_lock)
        {
            // Add returning false means identity was already delivered over USB. A udid with no
            // connect edge was disconnected meanwhile, so nothing is refreshed.
            if (!_connectEdgeTransports.ContainsKey(snapshot.Udid) || !_usbEnrichedUdids.Add(snapshot.Udid))
            {
                return;
            }
        }

        // Captured before the read so that an eviction during it blocks caching the result.
        int generation = Volatile.Read(ref _cacheGeneration);
        Device? usb = await (_readIdentity
            ?? ((udid, logger, ct) => ReadDeviceInfoOverUsbAsync(udid, logger, ct))).Invoke(
                snapshot.Udid, Logger, cancellationToken).ConfigureAwait(false);
        if (usb is null || string.IsNullOrWhiteSpace(usb.SerialNumber))
        {
            // The USB handshake returned no real identity (e.g. the device had no Lockdown session
            // yet). Release the claim so a later USB transport event can retry, instead of being
            // gated forever on nothing.
            lock (_lock)
            {
                _usbEnrichedUdids.Remove(snapshot.Udid);
            }

            return;
        }

        if (Volatile.Read(ref _cacheGeneration) == generation)
        {
            // The cache keeps a copy because the instance below is mutated with transport fields
            // and handed to event handlers.
            _identityCache[snapshot.Udid] = CopyIdentity(usb);
        }

        usb.Transport = DeviceTransport.USB;
        usb.Connectivity = snapshot.Connectivity;
        usb.NetworkAddress = ParseAddressBytes(snapshot.Ip);
        LogInfo(usb, "WiFi->USB transport upgrade — re-enriched identity over USB");
        DeviceIdentityRefreshed?.Invoke(this, new DeviceEventArgs { Device = usb });
    }

    private void RaiseDisconnected(string udid)
    {
        // False when the udid had no connect edge, such as a repeated removal or one before any
        // connect; no event is raised then, but the caches are still cleared.
        bool changed;
        lock (_lock)
        {
            changed = _connectEdgeTransports.Remove(udid);
            _usbEnrichedUdids.Remove(udid);
        }

        // Evict the per-device cache entry — robust to a device whose reconnect is silent from
        // our side: its next BuildConnectedDeviceAsync misses the cache and re-reads lockdown,
        // so a stale entry is never served.
        Interlocked.Increment(ref _cacheGeneration);
        _identityCache.TryRemove(udid, out _);
        _identityReadFailures.TryRemove(udid, out _);

        if (!changed)
        {
            return;
        }

        LogInfo("Device disconnected: {DeviceUdid}", udid);

        // Only the udid is real; the other fields are placeholders, because the identity is no
        // longer read once the device is gone.
        Device disconnectedDevice = new()
        {
            Udid = udid,
            DeviceName = "Disconnected Device",
            DeviceModel = "Unknown",
            ProductVersion = "Unknown",
            ConnectedAt = DateTime.UtcNow
        };
        DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = disconnectedDevice });
    }

    private async Task<Device> BuildConnectedDeviceAsync(DeviceStateSnapshot snapshot, CancellationToken cancellationToken)
    {
        bool hasUsb = snapshot.Transports.Contains(DeviceTransport.USB);

        // USB identity (lockdown) only when the device is actually USB-present, so no physical
        // identity (serial/model) gets carried onto a WiFi-only connection.
        Device? usbDevice = hasUsb
            ? await ReadCachedDeviceInfoOverUsbAsync(snapshot.Udid, cancellationToken).ConfigureAwait(false)
            : null;

        // A failed or absent USB read falls back to registry or snapshot naming, so a USB device
        // with no lockdown session still connects, without a serial.
        Device device = usbDevice ?? BuildWifiOnlyDevice(snapshot);

        device.Transport = hasUsb ? DeviceTransport.USB : DeviceTransport.WiFi;
        device.Connectivity = snapshot.Connectivity;
        device.NetworkAddress = ParseAddressBytes(snapshot.Ip);

        return device;
    }

    private Device BuildWifiOnlyDevice(DeviceStateSnapshot snapshot)
    {
        // Identity-by-persistence: the registration's name first, then the snapshot
        // Alias → BonjourName → "Apple device".
        DeviceRegistration? reg = TryGetRegistration(snapshot.Udid);
        // Each candidate passes through SafeName, and a null result falls through to the next
        // candidate.
        string name = DeviceDisplayName.SafeName(reg?.DeviceName)
            ?? DeviceDisplayName.SafeName(snapshot.Alias)
            ?? DeviceDisplayName.SafeName(snapshot.BonjourName)
            ?? "Apple device";
        string model = NonEmptyOr(reg?.DeviceModel, "Unknown Model");
        string version = NonEmptyOr(reg?.ProductVersion, "Unknown Version");

        return new Device
        {
            Udid = snapshot.Udid,
            DeviceName = name,
            DeviceModel = model,
            ProductVersion = version,
            ConnectedAt = DateTime.UtcNow
        };
    }

    private DeviceRegistration? TryGetRegistration(string udid)
    {
        if (string.IsNullOrWhiteSpace(udid))
        {
            return null;
        }

        try
        {
            // A registry failure degrades to the snapshot names instead of failing the connect.
            return _deviceRegistry.GetDevice(udid);
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to read registry identity for {DeviceUdid}", udid);
            return null;
        }
    }

    private static string NonEmptyOr(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;

    private static byte[]? ParseAddressBytes(string? ip)
        => System.Net.IPAddress.TryParse(ip, out System.Net.IPAddress? address) ? address.GetAddressBytes() : null;

    private async Task<Device?> ReadCachedDeviceInfoOverUsbAsync(string udid, CancellationToken cancellationToken)
    {
        if (_identityCache.TryGetValue(udid, out Device? cached))
        {
            // A copy is returned so callers that set Transport and NetworkAddress never alter the
            // cached entry.
            return CopyIdentity(cached);
        }

        int generation = Volatile.Read(ref _cacheGeneration);
        // The factory runs for the first caller only; later callers await the same task. The read
        // itself uses CancellationToken.None, so one caller cancelling does not abort it for the
        // others.
        Task<Device?> read = _inFlightReads.GetOrAdd(
            udid,
            static (key, state) => state.Service.ReadAndCacheAsync(key, state.Generation),
            (Service: this, Generation: generation));

        try
        {
            // WaitAsync lets this caller stop waiting on cancellation while the shared read keeps
            // running.
            Device? result = await read.WaitAsync(cancellationToken).ConfigureAwait(false);
            return result is null ? null : CopyIdentity(result);
        }
        finally
        {
            // Removes the entry only if it still maps to this task, so a newer read started after
            // eviction is not dropped.
            _inFlightReads.TryRemove(new KeyValuePair<string, Task<Device?>>(udid, read));
        }
    }

    private async Task<Device?> ReadAndCacheAsync(
        string udid,
        int generation)
    {
        Device? device = await (_readIdentity
            ?? ((udid, logger, ct) => ReadDeviceInfoOverUsbAsync(udid, logger, ct))).Invoke(
                udid, Logger, CancellationToken.None).ConfigureAwait(false);

        if (device is not null && Volatile.Read(ref _cacheGeneration) == generation)
        {
            _identityCache[udid] = CopyIdentity(device);
        }

        return device;
    }

    private static Device CopyIdentity(Device device)
        => new()
        {
            Udid = device.Udid,
            DeviceName = device.DeviceName,
            DeviceModel = device.DeviceModel,
            ProductVersion = device.ProductVersion,
            SerialNumber = device.SerialNumber,
            WirelessSyncStatus = device.WirelessSyncStatus,
            ConnectedAt = device.ConnectedAt
        };

    /// <summary>
    /// Reads device identity over the USB/lockdown path on a worker thread.
    /// </summary>
    private Task<Device?> ReadDeviceInfoOverUsbAsync(string udid, ILogger logger, CancellationToken cancellationToken)
        => Task.Run<Device?>(() =>
        {
            try
            {
                using LockdownClient lockdown = _openUsbmux(udid, logger);

                // A missing or non-string value takes the placeholder; the serial stays null, and
                // a null serial is what callers test as "no real identity".
                string deviceName = lockdown.GetValue("DeviceName")?.AsStringNode()?.Value ?? "Unknown Device";
                string productType = lockdown.GetValue("ProductType")?.AsStringNode()?.Value ?? "Unknown Model";
                string productVersion = lockdown.GetValue("ProductVersion")?.AsStringNode()?.Value ?? "Unknown Version";
                string? serialNumber = lockdown.GetValue("SerialNumber")?.AsStringNode()?.Value;

                bool? wirelessEnabled = null;
                try
                {
                    wirelessEnabled = lockdown.GetValue(WirelessLockdownDomain, EnableWifiConnectionsKey)?.AsBooleanNode().Value;
                }
                catch
                {
                    // Domain unreadable: the identity still delivers, with an unknown wireless status.
                }
                // True maps to enabled, false to disabled; null covers a missing key and an
                // unreadable domain and maps to Unknown.
                WirelessSyncStatus status = wirelessEnabled is true
                    ? WirelessSyncStatus.WirelessEnabled
                    : wirelessEnabled is false
                        ? WirelessSyncStatus.WirelessDisabled
                        : WirelessSyncStatus.Unknown;

                _identityReadFailures.TryRemove(udid, out _);
                return new Device
                {
                    Udid = udid,
                    DeviceName = deviceName,
                    DeviceModel = productType,
                    ProductVersion = productVersion,
                    SerialNumber = serialNumber,
                    WirelessSyncStatus = status,
                    ConnectedAt = DateTime.UtcNow
                };
            }
            catch (Exception ex)
            {
                // Log once per udid and distinct failure reason: a dying device would otherwise
                // repeat the same warning many times per second.
                string reason = ex.GetType().Name + ": " + ex.Message;
                // Compares by type name plus message, so a new kind of failure for the same udid
                // is still logged once.
                if (_identityReadFailures.GetValueOrDefault(udid) != reason)
                {
                    _identityReadFailures[udid] = reason;
                    LogDeviceUdid(udid, LogLevel.Warning, "USB lockdown read failed ({Reason}); connecting without identity -- untrusted, locked, or pairing invalid", reason);
                }
                return null;
            }
        }, cancellationToken);

    /// <summary>Unsubscribes from the device-state view if currently subscribed; safe to call multiple times.</summary>
    private void Unsubscribe()
    {
        if (!_subscribed)
        {
            return;
        }

        _stateView.DeviceStateChanged -= OnDeviceStateChanged;
        _subscribed = false;
    }

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        Unsubscribe();
        // Set after unsubscribing, so the public methods throw ObjectDisposedException from here
        // on.
        _isDisposed = true;
        GC.SuppressFinalize(this);
    }
}
