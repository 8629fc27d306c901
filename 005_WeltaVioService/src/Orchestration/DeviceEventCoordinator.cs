using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.IPC.Events;
using WeltaVio.Core.Models;
using WeltaVio.Service.Backup;
using WeltaVio.Service.Exceptions;
using WeltaVio.Service.Interfaces;
using IBackupOrchestrator = WeltaVio.Service.Interfaces.Orchestration.IBackupOrchestrator;

namespace WeltaVio.Service.Orchestration;

/// <summary>
/// Coordinates device events and triggers appropriate actions including auto-registration and auto-backup.
/// Uses lazy resolution for BackupOrchestrator to avoid circular dependency injection.
/// </summary>
public sealed class DeviceEventCoordinator : ComponentBase, IDeviceEventCoordinator
{
    private bool _disposed;

    // Debounce window for device disconnection events.
    // Gives the native iTunesMobileDevice layer time to emit a compensating Attached
    // before we confirm a genuine disconnect (ghost-event absorption).
    private static readonly TimeSpan DisconnectDebounceWindow = TimeSpan.FromSeconds(3);

    private readonly IDeviceRegistry _deviceRegistry;
    private readonly IDeviceIdentityWriter _identityWriter;
    private readonly IConfigurationManager _configurationManager;
    private readonly IBackupHistoryManager _historyManager;
    private readonly IStatusBroadcaster _statusBroadcaster;
    private readonly IServiceProvider _serviceProvider;
    private readonly IBackupReconnectSignal _reconnectSignal;
    private readonly IDeviceStateView _stateView;
    private readonly IWifiAutoDispatchPinGate _wifiPinGate;
    private readonly TimeSpan _debounceWindow;

    // Tracks in-flight debounce timers per device UDID.
    // Access is safe: event handlers run on native detector threads (non-reentrant per device),
    // and _pendingDisconnects is only touched from those handlers and pipe-command threads serially.
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _pendingDisconnects = new();

    // Cache of the last known Device object per UDID.
    // Used to replay full device metadata when ghost-disconnect recovery fires —
    // BackupActive and clients need the real Device name/model, not a synthetic UDID stub.
    private readonly ConcurrentDictionary<string, Device> _lastKnownDevice = new();

    // Last-known readiness per device, compared against the incoming snapshot to detect the
    // non-Wifi → Wifi readiness transition a passive Wi-Fi sync-state push flip completes.
    private readonly ConcurrentDictionary<string, BackupReadiness> _lastReadiness = new(StringComparer.OrdinalIgnoreCase);

    // Single-flight guard for settled-Wi-Fi auto-dispatch: a device may momentarily settle more
    // than once (or the same transition may be replayed), and an explicit/previous Wi-Fi backup
    // may still be running. Holding at most one dispatch per device mirrors the HandleWifiBackupAsync
    // duplicate gate so a settled-Wi-Fi auto-trigger never double-fires over an in-flight backup the
    // same way a user tap cannot.
    private readonly ConcurrentDictionary<string, byte> _wifiDispatchInFlight =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lazily resolved backup orchestrator to avoid circular dependency.
    /// Note: Interface type is Service.Interfaces.Orchestration.IBackupOrchestrator which extends Core.Interfaces.Orchestration.IBackupOrchestrator.
    /// </summary>
    private IBackupOrchestrator BackupOrchestrator =>
        _backupOrchestrator ??= _serviceProvider.GetRequiredService<IBackupOrchestrator>();
    private IBackupOrchestrator? _backupOrchestrator;

    /// <summary>
    /// Lazily resolved state manager — queried at disconnect time to determine whether a
    /// backup is currently active, so the disconnect can be deferred by the configured
    /// reconnect window instead of the standard debounce.
    /// </summary>
    private IDeviceStateManager StateManager =>
        _stateManager ??= _serviceProvider.GetRequiredService<IDeviceStateManager>();
    private IDeviceStateManager? _stateManager;

    /// <summary>
    /// Raised when a device connection should trigger automatic backup.
    /// Includes skip logic and configuration checks.
    /// </summary>
    public event EventHandler<DeviceEventArgs>? AutoBackupRequested;

    /// <summary>
    /// Raised when a device disconnection has been confirmed after the debounce window.
    /// Not raised for ghost disconnects where the native layer immediately reconnects.
    /// Clients receive a synthetic disconnect event; DeviceActivated handling tears down
    /// detector-owned Wi-Fi intents only (explicit operations remain caller-owned).
    /// </summary>
    public event EventHandler<DeviceEventArgs>? DeviceDisconnectedRequested;

    /// <summary>
    /// Initializes a new instance of the DeviceEventCoordinator.
    /// </summary>
    /// <param name="deviceRegistry">Device registry for managing device ownership.</param>
    /// <param name="identityWriter">Scoped helper that persists USB-enriched identity to the owner-scoped registry and the global record store.</param>
    /// <param name="configurationManager">Configuration manager for checking settings.</param>
    /// <param name="historyManager">Backup history manager tracking backup times.</param>
    /// <param name="statusBroadcaster">Broadcaster for sending events to clients.</param>
    /// <param name="serviceProvider">Service provider for lazy resolution of BackupOrchestrator.</param>
    /// <param name="reconnectSignal">Signaled on ghost-disconnect recovery to cancel any in-flight profile-fetch grace hold.</param>
    /// <param name="stateView">Read-only device-state snapshot surface; the coordinator subscribes to
    /// its <see cref="IDeviceStateView.DeviceStateChanged"/> event to detect a settled sync-state
    /// transport change and to translate the settled Wi-Fi use-like edge into the same
    /// single BackupOrchestrator dispatch path a USB device detection or mobilesync Wi-Fi notification uses.</param>
    /// <param name="wifiPinGate">Wi-Fi auto-dispatch pin gate. Consulted by every
    /// device-type-agnostic Wi-Fi auto-trigger path — the settled-Wi-Fi transition, the
    /// device-connected path, and the periodic service scheduler — so a device pinned to USB for
    /// Wi-Fi backups never gets an auto Wi-Fi dispatch. Explicit and USB backups are never consulted.</param>
    /// <param name="logger">Logger instance.</param>
    public DeviceEventCoordinator(
        IDeviceRegistry deviceRegistry,
        IDeviceIdentityWriter identityWriter,
        IConfigurationManager configurationManager,
        IBackupHistoryManager historyManager,
        IStatusBroadcaster statusBroadcaster,
        IServiceProvider serviceProvider,
        IBackupReconnectSignal reconnectSignal,
        IDeviceStateView stateView,
        IWifiAutoDispatchPinGate wifiPinGate,
        ILogger<DeviceEventCoordinator> logger)
        : this(
            deviceRegistry,
            identityWriter,
            configurationManager,
            historyManager,
            statusBroadcaster,
            serviceProvider,
            reconnectSignal,
            stateView,
            wifiPinGate,
            logger,
            DisconnectDebounceWindow)
    {
    }

    /// <summary>
    /// Primary constructor that accepts an explicit debounce window so tests can supply a
    /// short duration without waiting the full three seconds.
    /// </summary>
    public DeviceEventCoordinator(
        IDeviceRegistry deviceRegistry,
        IDeviceIdentityWriter identityWriter,
        IConfigurationManager configurationManager,
        IBackupHistoryManager historyManager,
        IStatusBroadcaster statusBroadcaster,
        IServiceProvider serviceProvider,
        IBackupReconnectSignal reconnectSignal,
        IDeviceStateView stateView,
        IWifiAutoDispatchPinGate wifiPinGate,
        ILogger<DeviceEventCoordinator> logger,
        TimeSpan debounceWindow)
        : base(logger, "Event Coordinator")
    {
        _deviceRegistry = deviceRegistry ?? throw new ArgumentNullException(nameof(deviceRegistry));
        _identityWriter = identityWriter ?? throw new ArgumentNullException(nameof(identityWriter));
        _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
        _historyManager = historyManager ?? throw new ArgumentNullException(nameof(historyManager));
        _statusBroadcaster = statusBroadcaster ?? throw new ArgumentNullException(nameof(statusBroadcaster));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _reconnectSignal = reconnectSignal ?? throw new ArgumentNullException(nameof(reconnectSignal));
        _stateView = stateView ?? throw new ArgumentNullException(nameof(stateView));
        _wifiPinGate = wifiPinGate ?? throw new ArgumentNullException(nameof(wifiPinGate));
        _debounceWindow = debounceWindow;

        _stateView.DeviceStateChanged += OnDeviceStateChanged;
    }

    /// <summary>
    /// Handles a device connection event and analyzes whether auto-backup should be triggered.
    /// </summary>
    /// <param name="e">Device event details.</param>
    /// <returns>A task representing the async operation.</returns>
    /// <exception cref="ArgumentNullException">Thrown when the device is null.</exception>
    public async Task HandleDeviceConnectedAsync(DeviceEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        if (e.Device == null)
            throw new ArgumentNullException(nameof(e), "Device cannot be null");

        try
        {
            // If a disconnect debounce is pending for this device, the native layer told us
            // about a transient disconnection. Cancel the disconnect confirmation and send
            // a DeviceConnected event so clients see a clean reconnect rather than a visible
            // disconnect blip.
            if (_pendingDisconnects.TryRemove(e.Device.Udid, out CancellationTokenSource? pending))
            {
                LogInfo(e.Device, "Cancelling pending disconnect for {DeviceUdid} — ghost disconnect detected, backup continues",
                    e.Device.Udid);
                // Cancelling makes the waiting ScheduleDisconnectAsync leave through its cancelled
                // branch without broadcasting. Its own TryRemove then finds nothing, because the
                // entry was already taken out here.
                pending.Cancel();
                pending.Dispose();

                // If a backup is in flight, signal the reconnect grace hold to realign its
                // pending TCS with the new transport's UDID (e.g. Wi-Fi → USB swap during
                // the mobilebackup2 profile fetch). Without this, the profile-fetch grace
                // hold continues polling against the now-stale Wi-Fi transport and eventually
                // surfaces a transient error even though the USB transport reconnected within
                // the ghost window. A PowerLog-visible Wi-Fi backup must survive
                // an immediate native USB attach with continuous wall-clock progress.
                bool backupActive = await IsBackupActiveAsync(e.Device).ConfigureAwait(false);
                if (backupActive)
                {
                    // Only signalled when a backup is in the Syncing to Finalizing range;
                    // otherwise there is nothing waiting on the reconnect.
                    _reconnectSignal.Signal(e.Device.Udid);
                }

                // Re-broadcast connected so clients stay in sync — use the most recent
                // backup's end time rather than recomputing timing from scratch.
                DateTime? restoredLastBackup = _historyManager.GetMostRecentSuccessful(e.Device)?.EndTime;
                await _statusBroadcaster.BroadcastDeviceConnectedAsync(e.Device, restoredLastBackup, CancellationToken.None);
                return;
            }

            LogInfo(e.Device, "Device connected event received");

            // Cache the full device metadata for use by ghost-disconnect recovery
            _lastKnownDevice[e.Device.Udid] = e.Device;

            // Auto-register device for this user (persistent)
            await AutoRegisterDeviceAsync(e.Device);

            // Broadcast device connected event
            DateTime? lastBackupTime = _historyManager.GetMostRecentSuccessful(e.Device)?.EndTime;
            await _statusBroadcaster.BroadcastDeviceConnectedAsync(e.Device, lastBackupTime, CancellationToken.None);

            // Check if auto-backup should be triggered
            await TriggerAutoBackupIfNeededAsync(e.Device);
        }
        catch (Exception ex)
        {
            LogException(ex, e.Device, "Error handling device connection event");
            throw;
        }
    }

    /// <summary>
    /// Handles a device disconnection event with ghost-event debouncing.
    /// The native iTunesMobileDevice layer occasionally emits a transient disconnect
    /// immediately followed by a compensating Attached event, so the disconnect is only
    /// confirmed after a debounce window.
    /// </summary>
    /// <param name="e">Device event details.</param>
    /// <returns>A task representing the async operation.</returns>
    /// <exception cref="ArgumentNullException">Thrown when the device is null.</exception>
    public async Task HandleDeviceDisconnectedAsync(DeviceEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        if (e.Device == null)
            throw new ArgumentNullException(nameof(e), "Device cannot be null");

        try
        {
            LogInfo("Device disconnected event received: {DeviceUdid}", e.Device.Udid);

            // When a backup is actively in flight, defer the disconnect confirmation by the
            // configured reconnect window instead of the standard debounce window, so a
            // transport swap during the backup can still be absorbed.
            bool backupActive = await IsBackupActiveAsync(e.Device).ConfigureAwait(false);
            // An active backup gets the configured reconnect window instead of the standard
            // debounce. For example, ReconnectWindowSeconds = 30 holds the disconnect for 30 s
            // rather than 3 s.
            if (backupActive)
            {
                ServiceConfiguration config = await _configurationManager.GetConfigurationAsync().ConfigureAwait(false);
                TimeSpan reconnectWindow = TimeSpan.FromSeconds(config.Backup.ReconnectWindowSeconds);
                // Cancel any standard debounce timer that might be pending for the same UDID so only
                // one delayed fire remains, then schedule with the extended reconnect window.
                if (_pendingDisconnects.TryRemove(e.Device.Udid, out CancellationTokenSource? staleCts))
                {
                    staleCts.Cancel();
                    staleCts.Dispose();
                }

                LogInfo(e.Device, "Backup active — deferring DeviceDisconnectedRequested for {WindowSeconds}s reconnect window",
                    config.Backup.ReconnectWindowSeconds);

                CancellationTokenSource activeCts = new CancellationTokenSource();
                _pendingDisconnects[e.Device.Udid] = activeCts;

                // The discard means the handler returns at once; the delayed confirmation runs on
                // its own and ScheduleDisconnectAsync catches its own failures.
                _ = ScheduleDisconnectAsync(e.Device, e, activeCts, reconnectWindow);
                return;
            }

            // If a debounce timer is already running for this device, cancel it and replace
            if (_pendingDisconnects.TryRemove(e.Device.Udid, out CancellationTokenSource? existing))
            {
                LogDebug(e.Device, "Replacing existing pending disconnect for {DeviceUdid}", e.Device.Udid);
                existing.Cancel();
                existing.Dispose();
            }

            CancellationTokenSource cts = new CancellationTokenSource();
            _pendingDisconnects[e.Device.Udid] = cts;

            // Fire-and-forget the debounce task; exceptions are handled inside ScheduleDisconnectAsync
            _ = ScheduleDisconnectAsync(e.Device, e, cts);
        }
        catch (Exception ex)
        {
            LogException(ex, "Error handling device disconnection event");
            throw;
        }
    }

    /// <summary>
    /// Returns <see langword="true"/> when the device is currently in the Syncing or
    /// Finalizing lifecycle state, indicating an active backup is in flight.
    /// Returns <see langword="false"/> when the state query throws (e.g. ObjectDisposedException
    /// during teardown) so the standard debounce path is used.
    /// </summary>
    private async Task<bool> IsBackupActiveAsync(Device device)
    {
        try
        {
            DeviceStatus status = await StateManager.GetDeviceStatus(device).ConfigureAwait(false);
            // This range check assumes every DeviceState value between Syncing and Finalizing is a
            // backup-in-flight state. Inserting a new enum member inside that range changes the
            // result.
            return status.State >= DeviceState.Syncing && status.State <= DeviceState.Finalizing;
        }
        catch (Exception ex)
        {
            // If state query fails we cannot confirm backup is active — fall back to debounce path.
            LogException(ex, device, "Failed to query device state for disconnect handling — falling back to debounce path");
            // When the state cannot be read, the disconnect falls back to the short standard
            // debounce rather than the longer reconnect window.
            return false;
        }
    }

    /// <summary>
    /// Subscribes to device detector events.
    /// </summary>
    /// <param name="deviceDetector">Device detector to subscribe to.</param>
    public void Subscribe(IDeviceDetector deviceDetector)
    {
        ArgumentNullException.ThrowIfNull(deviceDetector);

        deviceDetector.DeviceConnected += OnDeviceConnected;
        deviceDetector.DeviceDisconnected += OnDeviceDisconnected;
        deviceDetector.DeviceIdentityRefreshed += OnDeviceIdentityRefreshed;

        LogInfo("Subscribed to device detector events");
    }

    /// <summary>
    /// Disposes resources.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _stateView.DeviceStateChanged -= OnDeviceStateChanged;

        // Cancel and release all pending debounce timers
        foreach (KeyValuePair<string, CancellationTokenSource> kvp in _pendingDisconnects)
        {
            // TryRemove guards against a timer or reconnect path that removed this entry between
            // enumeration and this call, so each cts is disposed only once here.
            if (_pendingDisconnects.TryRemove(kvp.Key, out CancellationTokenSource? cts))
            {
                // The cts may already have been disposed by a reconnect or replace path, so that
                // exception is ignored.
                try { cts.Cancel(); } catch (ObjectDisposedException) { /* already disposed */ }
                cts.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs the disconnect debounce delay (or the supplied override) and, if not cancelled,
    /// broadcasts and forwards the disconnect. Cancellation on reconnect causes this method to
    /// exit silently — no false disconnect event is emitted for a transient native
    /// iTunesMobileDevice ghost disconnect.
    /// </summary>
    private async Task ScheduleDisconnectAsync(Device device, DeviceEventArgs e, CancellationTokenSource cts, TimeSpan? debounceOverride = null)
    {
        try
        {
            // A reconnect cancels this token, so the delay throws and the method returns before
            // any disconnect is broadcast or raised; only an uncancelled delay reaches the
            // confirmation below.
            await Task.Delay(debounceOverride ?? _debounceWindow, cts.Token);
        }
        catch (OperationCanceledException)
        {
            LogInfo(device, "Disconnect debounce cancelled for {DeviceUdid} — ghost event absorbed", device.Udid);
            return;
        }
        finally
        {
            // Remove from pending regardless of how the delay ends.
            // The CancellationTokenSource must not be disposed here:
            // a concurrent reconnect path may have already removed it from the dictionary
            // and called cts.Cancel(), which would then throw an unhandled
            // OperationCanceledException on the disposed object in the finally block.
            _pendingDisconnects.TryRemove(KeyValuePair.Create(device.Udid, cts));
        }

        // Debounce window elapsed without cancellation — this is a genuine disconnect.
        LogInfo("Device disconnect confirmed after debounce: {DeviceUdid}", device.Udid);

        try
        {
            await _statusBroadcaster.BroadcastDeviceDisconnectedAsync(device, CancellationToken.None);
            DeviceDisconnectedRequested?.Invoke(this, e);
        }
        catch (Exception ex)
        {
            LogException(ex, "Error broadcasting confirmed device disconnection");
        }
    }

    /// <summary>
    /// Auto-registers a device to the current user if not already registered.
    /// </summary>
    /// <param name="device">Device to register.</param>
    /// <returns>A task representing the async operation.</returns>
    private async Task AutoRegisterDeviceAsync(Device device)
    {
        try
        {
            // Get current user SID - handle disposal of WindowsIdentity
            // Same identity BearerTokenAuthHandler gives callers: the SID on Windows, the user name elsewhere.
            using var identity = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent() : null;
            string? userSid = identity is null ? Environment.UserName : identity.User?.Value;

            if (string.IsNullOrEmpty(userSid))
            {
                LogWarning("Could not obtain current user SID for device registration");
                return;
            }

            // Check if already registered to this user
            bool isAlreadyRegistered = await _deviceRegistry.IsDeviceOwnedByAsync(device, userSid, CancellationToken.None);

            if (!isAlreadyRegistered)
            {
                // Register the device
                await _deviceRegistry.RegisterDeviceAsync(device, userSid, CancellationToken.None);
                LogDebug(device, "Device registered");
            }

            // Persist the rich USB identity whenever the device is USB-attached with full
            // lockdownd metadata — regardless of whether the registry entry already exists.
            // This closes the Wi-Fi-before-USB stale-identity window: a USB record first
            // written with UDID-prefix fallback is promoted here on the next USB reconnect.
            if (IsUsbEnriched(device))
            {
                _identityWriter.StampIdentity(device.Udid, device.DeviceName, device.DeviceModel, device.ProductVersion);
                LogDebug(device, "Persisted USB-enriched identity to registry + record store");
            }
            else if (isAlreadyRegistered)
            {
                LogDebug(device, "Device already registered, skipping identity refresh (not USB-enriched)");
            }
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Failed to auto-register device");
            // Don't throw - registration failure shouldn't prevent device handling
        }
    }

    /// <summary>
    /// Returns <see langword="true"/> when the device is USB-attached and carries full
    /// lockdownd metadata that justifies overwriting the registered identity.
    /// Criterion: transport == USB AND a non-empty/non-whitespace SerialNumber.
    /// Wi-Fi enrichment (libidevice user-keybag, no lockdownd rich fields) leaves SerialNumber
    /// empty/null, so it is correctly excluded.
    /// </summary>
    private static bool IsUsbEnriched(Device device)
    {
        // A Wi-Fi attach leaves SerialNumber empty, so only a USB device with a serial counts as
        // enriched.
        return device.Transport == global::WeltaVio.Devices.Contracts.Transport.DeviceTransport.Usb &&
               !string.IsNullOrWhiteSpace(device.SerialNumber);
    }

    /// <summary>
    /// Triggers an automatic backup if configured and the device hasn't been backed up recently.
    /// </summary>
    /// <param name="device">Device to consider for backup.</param>
    /// <returns>A task representing the async operation.</returns>
    private async Task TriggerAutoBackupIfNeededAsync(Device device)
    {
        try
        {
            ServiceConfiguration config = await _configurationManager.GetConfigurationAsync();

            // Check if auto-backup is enabled
            if (!config.EnableAutoBackup)
            {
                LogDebug("Auto-backup is disabled, skipping automatic backup");
                return;
            }

            // The automatic backup starts once the configured delay has passed; what follows
            // decides on the history as it stands then.
            await Task.Delay(config.AutoBackupDelay).ConfigureAwait(false);

            // Check if device should be backed up based on history
            TimeSpan defaultInterval = config.Backup.DefaultBackupInterval;
            bool shouldBackup = _historyManager.ShouldBackup(device, defaultInterval, config.Backup.BackupFailureRetryInterval);

            if (!shouldBackup)
            {
                LogInfo(device, "Device was backed up recently, skipping");
                return;
            }

            // A Wi-Fi-arriving device (device-connected fires for Wi-Fi daemon attaches
            // too) must not auto-dispatch a Wi-Fi backup while the experimental network-backup
            // promise is disabled. When experimental.network_backup_enabled is false, suppress the
            // whole Wi-Fi auto-backup dispatch (pin check first, then the flag case). USB-arrival
            // auto-dispatch is unaffected — USB is the supported trunk. Mirrors the settled-Wi-Fi gate.
            if (device.Transport != global::WeltaVio.Devices.Contracts.Transport.DeviceTransport.Usb && _wifiPinGate.IsWifiAutoDispatchPinned(device.Udid))
            {
                LogInfo(device, "Auto-backup suppressed — device is pinned to USB for Wi-Fi backups (#2066/#2083); USB and explicit Wi-Fi backups still proceed");
                return;
            }

            if (device.Transport != global::WeltaVio.Devices.Contracts.Transport.DeviceTransport.Usb
                && !config.Experimental.NetworkBackupEnabled)
            {
                LogInfo(device, "Auto-backup suppressed — network (Wi-Fi) backup is experimental and disabled; raising enable-in-Settings toast (#2432)");
                await RaiseNetworkBackupDisabledToastAsync(device.Udid, CancellationToken.None).ConfigureAwait(false);
                return;
            }

            // Trigger auto-backup via event
            LogInfo(device, "Raising auto-backup request event");
            AutoBackupRequested?.Invoke(this, new DeviceEventArgs { Device = device });
        }
        catch (Exception ex)
        {
            LogException(ex, device, "Error checking auto-backup conditions");
        }
    }

    /// <summary>
    /// Event handler for device connected events from the device detector.
    /// </summary>
    private async void OnDeviceConnected(object? sender, DeviceEventArgs e)
    {
        // Because this is async void, an exception rethrown by HandleDeviceConnectedAsync is not
        // returned to the detector that raised the event.
        try
        {
            await HandleDeviceConnectedAsync(e);
        }
        catch (Exception ex)
        {
            LogException(ex, "Unhandled error in device connected handler");
        }
    }

    /// <summary>
    /// Event handler for device disconnected events from the device detector.
    /// </summary>
    private async void OnDeviceDisconnected(object? sender, DeviceEventArgs e)
    {
        try
        {
            await HandleDeviceDisconnectedAsync(e);
        }
        catch (Exception ex)
        {
            LogException(ex, "Unhandled error in device disconnected handler");
        }
    }

    /// <summary>
    /// Registry rescue for a late USB identity refresh.
    /// Stamps the rich identity onto both the owner-scoped registry and the global
    /// record store so Device List scans see a rich identity.
    /// </summary>
    private void OnDeviceIdentityRefreshed(object? sender, DeviceEventArgs e)
    {
        if (e?.Device == null)
        {
            return;
        }

        try
        {
            // Keep the cached Device coherent with the upgraded (USB-enriched) identity so a
            // later ghost-disconnect recovery replays the rich device, not the pre-refresh
            // Wi-Fi/libidevice one.
            _lastKnownDevice[e.Device.Udid] = e.Device;

            _identityWriter.StampIdentity(
                e.Device.Udid,
                e.Device.DeviceName,
                e.Device.DeviceModel,
                e.Device.ProductVersion);

            LogDebug(e.Device, "Persisted re-enriched identity from WiFi->USB transport upgrade");
        }
        catch (Exception ex)
        {
            LogException(ex, e.Device, "Error persisting re-enriched identity on transport upgrade");
        }
    }

    // ---------------------------------------------------------------------
    // Device-state change handling
    // ---------------------------------------------------------------------

    /// <summary>
    /// Fire-and-forget handler for every device-state change. For a settled snapshot it broadcasts
    /// the new transport/connectivity (so a GUI holding a USB device sees an over-Wi-Fi /
    /// Wi-Fi-offline notice), and clears the per-device readiness cache on removal. The
    /// Wi-Fi-ready transition check runs through the coordinator-level readiness comparison.
    /// </summary>
    private async void OnDeviceStateChanged(object? sender, DeviceStateChange change)
    {
        try
        {
            if (change.Removed || change.Snapshot == null)
            {
                _lastReadiness.TryRemove(change.Udid, out _);
                return;
            }

            DeviceStateSnapshot snapshot = change.Snapshot;

            await BroadcastTransportChangeAsync(snapshot).ConfigureAwait(false);
            await MaybeDispatchSettledWifiBackupAsync(snapshot).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogException(ex, "Error handling device-state change for {DeviceUdid}", change.Udid);
        }
    }

    /// <summary>
    /// Broadcasts a confirmed transport/connectivity change to UI clients.
    /// </summary>
    private async Task BroadcastTransportChangeAsync(DeviceStateSnapshot snapshot)
    {
        LogInfo(
            "Transport changed for {DeviceUdid}: transport={Transport}, connectivity={Connectivity}",
            snapshot.Udid,
            snapshot.Transports.Contains(DeviceTransport.Usb) ? DeviceTransport.Usb : DeviceTransport.Wifi,
            snapshot.Connectivity);

        await _statusBroadcaster.BroadcastDeviceSnapshotChangedAsync(snapshot, CancellationToken.None)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Detects the non-Wifi → Wifi readiness transition a Service-observed sync-state push flip
    /// completes, updates the per-device readiness cache, and — when the transition
    /// edge lands — dispatches one BackupOrchestrator backup through the same path a USB/wired
    /// device detection already uses, so an over-Wi-Fi active sync the user turns on
    /// triggers a backup.
    /// </summary>
    /// <remarks>
    /// <para>The transition edge fires on every <c>non-Wifi → Wifi</c> crossing, not on first
    /// ever Wifi observation: a missing <see cref="_lastReadiness"/> entry is treated as
    /// <see cref="BackupReadiness.Transient"/>, so a device first observed already at Wifi still
    /// counts as a non-Wifi → Wifi crossing.</para>
    /// </remarks>
    private async Task MaybeDispatchSettledWifiBackupAsync(DeviceStateSnapshot snapshot)
    {
        BackupReadiness currentReadiness = snapshot.Readiness.Readiness;
        // A missing entry counts as Transient, so the first Wifi snapshot seen for a device still
        // triggers a dispatch.
        BackupReadiness previousReadiness = _lastReadiness.TryGetValue(snapshot.Udid, out BackupReadiness prev)
            ? prev
            : BackupReadiness.Transient;
        // The cache is updated before any gate below, so a transition that is skipped here
        // (pinned, disabled, not due) is not retried until readiness leaves Wifi and comes back.
        _lastReadiness[snapshot.Udid] = currentReadiness;

        // Only the edge from any non-Wifi value to Wifi continues; a repeated Wifi snapshot
        // returns here.
        if (currentReadiness != BackupReadiness.Wifi || previousReadiness == BackupReadiness.Wifi)
        {
            return;
        }

        Device device = ResolveDeviceForSettledWifi(snapshot);

        // A device pinned to USB for Wi-Fi backups must never be Wi-Fi
        // auto-dispatched, whatever the passive transport probe says. Explicit and USB backups
        // are unaffected — this gate wraps the Wi-Fi auto-dispatch decision only.
        if (_wifiPinGate.IsWifiAutoDispatchPinned(snapshot.Udid))
        {
            LogInfo(device,
                "Settled Wi-Fi but device is pinned to USB for Wi-Fi backups (#2066/#2083) — skipping auto-dispatch " +
                "(USB and explicit Wi-Fi backups still proceed)");
            return;
        }

        // The settled-Wi-Fi gate fires for ANY Wi-Fi device, including one backing up
        // over the daemon path (mobilesync) — which never starts the in-process Wi-Fi detector and
        // never updates the cached WiFiBackupDevice. When experimental.network_backup_enabled is
        // false, suppress the silent auto-dispatch so a disabled network promise never runs in the
        // background. The settled-Wi-Fi gate is the single auto-fire point for daemon-path Wi-Fi
        // arrivals (the device-connected kind gate is purely additive for Wi-Fi), so guarding here
        // covers every Wi-Fi auto-dispatch reaching the service.
        bool networkBackupEnabled = await IsNetworkBackupEnabledAsync().ConfigureAwait(false);
        if (!networkBackupEnabled)
        {
            LogInfo(device,
                "Settled Wi-Fi but network (Wi-Fi) backup is experimental and disabled — skipping auto-dispatch; raising enable-in-Settings toast (#2432)");
            await RaiseNetworkBackupDisabledToastAsync(snapshot.Udid, CancellationToken.None).ConfigureAwait(false);
            return;
        }

        // Honour the configured auto-backup interval: a device the user just finished backing up
        // can settle Wi-Fi seconds later, but the settled-Wi-Fi path must not fire a redundant
        // backup inside the window when EnableAutoBackup / DefaultBackupInterval say otherwise.
        bool isBackupDue = await IsSettledWifiBackupDueAsync(device).ConfigureAwait(false);
        if (!isBackupDue)
        {
            LogInfo(device, "Settled Wi-Fi but a recent backup is still within the auto-backup interval — skipping (not due)");
            return;
        }

        // Collapse overlapping transitions to one in-flight Wi-Fi dispatch per device.
        if (!_wifiDispatchInFlight.TryAdd(snapshot.Udid, 0))
        {
            LogDebug(device, "Settled Wi-Fi but an auto-backup dispatch is already in flight — coalescing");
            return;
        }

        LogInfo(device, "Settled Wi-Fi — auto-triggering backup");

        // Fire-and-forget: the coordinator must not block on a full backup run
        _ = DispatchSettledWifiBackupAsync(device, snapshot);
    }

    /// <summary>
    /// Evaluates the configured auto-backup gate ("is a backup due?") for a settled device. Returns
    /// <see langword="true"/> only when auto-backup is enabled and the device has exceeded its
    /// configured interval since its last backup, mirroring the same <see cref="IBackupHistoryManager.ShouldBackup"/>
    /// check the DeviceConnected-driven auto-backup path uses.
    /// </summary>
    private async Task<bool> IsSettledWifiBackupDueAsync(Device device)
    {
        try
        {
            ServiceConfiguration config = await _configurationManager.GetConfigurationAsync().ConfigureAwait(false);

            if (!config.EnableAutoBackup)
            {
                return false;
            }

            TimeSpan defaultInterval = config.Backup.DefaultBackupInterval;
            return _historyManager.ShouldBackup(device, defaultInterval, config.Backup.BackupFailureRetryInterval);
        }
        catch (Exception ex)
        {
            // If the configuration query fails, do not silently suppress a backup the user may be
            // relying on — fall through to the dispatch path, which carries its own catch.
            LogException(ex, device, "Failed to evaluate settled-Wi-Fi backup-due gate — treating as due");
            // This fails open (treated as due), while IsNetworkBackupEnabledAsync fails closed.
            return true;
        }
    }

    /// <summary>
    /// Returns the experimental network-backup flag (<c>experimental.network_backup_enabled</c>).
    /// Wi-Fi / network backup is a declared experimental non-goal; the flag
    /// defaults to <see langword="false"/> and the settled-/device-connected Wi-Fi auto-dispatch
    /// paths consult it so a disabled network promise suppresses the silent background backup.
    /// Fails closed (<see langword="false"/>) when the configuration cannot be read, matching the
    /// default-false contract.
    /// </summary>
    private async Task<bool> IsNetworkBackupEnabledAsync()
    {
        try
        {
            ServiceConfiguration config = await _configurationManager.GetConfigurationAsync().ConfigureAwait(false);
            return config.Experimental.NetworkBackupEnabled;
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to read experimental network-backup flag — treating as disabled (default-false contract)");
            // Treated as disabled when the configuration cannot be read, so no Wi-Fi auto-dispatch
            // happens without a readable enabled flag.
            return false;
        }
    }

    /// <summary>
    /// Broadcasts the "network backup is disabled" error event (ERROR severity →
    /// Windows toast via the browser-app ToastService) with an "Enable in Settings" reason string
    /// naming the <c>experimental.network_backup_enabled</c> toggle. The event is scoped
    /// to the <paramref name="udid"/> so the toast carries that device's identity.
    /// </summary>
    private async Task RaiseNetworkBackupDisabledToastAsync(string udid, CancellationToken cancellationToken)
    {
        try
        {
            ErrorEvent evt = new ErrorEvent
            {
                DeviceUdid = udid,
                Code = "NETWORK_BACKUP_EXPERIMENTAL_DISABLED",
                Message = "Network backup is experimental and disabled -- enable it in Settings"
            };
            await _statusBroadcaster.BroadcastErrorAsync(evt, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to broadcast network-backup-disabled toast for {DeviceUdid}", udid);
        }
    }

    /// <summary>
    /// Resolves the device object used to dispatch the settled-Wi-Fi backup: the cached USB-side
    /// device when known (so serial/name/model are preserved), otherwise a Wi-Fi device built from
    /// the snapshot identity, with its settled transport/connectivity applied so the orchestrator's
    /// sync-state gate is satisfied rather than re-rejecting a Wi-Fi backup as "no wired device".
    /// </summary>
    private Device ResolveDeviceForSettledWifi(DeviceStateSnapshot snapshot)
    {
        Device device = _lastKnownDevice.TryGetValue(snapshot.Udid, out Device? cachedUsbDevice)
            ? CloneDevice(cachedUsbDevice)
            : Device.FromUdid(snapshot.Udid);

        device.Transport = DeviceTransport.Wifi;
        device.Connectivity = snapshot.Connectivity;
        return device;
    }

    /// <summary>
    /// Runs the settled-Wi-Fi backup through the BackupOrchestrator — the same dispatch path a
    /// USB/wired device detection uses. Never throws to the fire-and-forget caller.
    /// </summary>
    private async Task DispatchSettledWifiBackupAsync(Device device, DeviceStateSnapshot snapshot)
    {
        try
        {
            await BackupOrchestrator.StartBackupAsync(device, new BackupOptions(), CancellationToken.None, BackupTrigger.Auto)
                .ConfigureAwait(false);

            LogInfo(device, "Settled-Wi-Fi auto-backup completed");
        }
        catch (BackupAlreadyInProgressException)
        {
            LogDebug(device, "Settled-Wi-Fi auto-backup skipped — a backup is already in progress");
        }
        catch (OperationCanceledException)
        {
            // A transport drop or service shutdown cancels the backup deliberately.
        }
        catch (Exception ex)
        {
            LogError(device, "Settled-Wi-Fi auto-backup failed: {Error}", ex.Message);
        }
        finally
        {
            // This always releases the single-flight slot, so the next Wifi edge can dispatch
            // again whatever the result of this run.
            _wifiDispatchInFlight.TryRemove(snapshot.Udid, out _);
        }
    }

    /// <summary>
    /// Produces a shallow copy of a cached <see cref="Device"/>. Mutating the copy (settled
    /// transport/connectivity) must not alter the shared UI-device record stored in
    /// <see cref="_lastKnownDevice"/>, which still drives USB-side lifecycle handling.
    /// </summary>
    private static Device CloneDevice(Device source)
    {
        // Only the listed properties are copied; any new Device property must be added here, or it
        // is lost on the settled-Wi-Fi dispatch.
        return new Device
        {
            Udid = source.Udid,
            DeviceName = source.DeviceName,
            DeviceModel = source.DeviceModel,
            ProductVersion = source.ProductVersion,
            SerialNumber = source.SerialNumber,
            ConnectedAt = source.ConnectedAt,
            LastBackupTime = source.LastBackupTime,
            BatteryLevel = source.BatteryLevel,
            IsPaired = source.IsPaired,
            IsTrusted = source.IsTrusted,
            BackupPath = source.BackupPath,
            DatabasePath = source.DatabasePath,
            Transport = source.Transport,
            Connectivity = source.Connectivity,
            WirelessSyncStatus = source.WirelessSyncStatus,
            NetworkAddress = source.NetworkAddress,
        };
    }
}
