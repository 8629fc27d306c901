using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Enums;
using WeltaVio.Devices.Contracts.IPC.Events;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.HostInterop.Interfaces;

namespace WeltaVio.Devices.HostInterop;

/// <summary>
/// Monitors the Apple Mobile Device Service health state. The classic
/// <see cref="ServiceController" /> has been flaky on modern Apple Devices installs
/// (the registered service is reported <see cref="ServiceControllerStatus.Paused" />
/// while the real usbmuxd daemon is running and serving connections), so the
/// <c>usbmuxd</c> socket is probed directly as well.
/// </summary>
[SupportedOSPlatform("windows")]
public class UsbmuxdHealthMonitor : ComponentBase, IUsbmuxdHealthMonitor, IDisposable
{
    /// <summary>
    /// Poll interval for the health check.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);

    private const string UnavailableNotificationTag = "usbmuxd-unavailable";
    private const string UnavailableNotificationTitle = "iPhone connection unavailable";
    private const string UnavailableNotificationMessage =
        "Apple Mobile Device Service is not running. Open WeltaVio to repair connection.";
    private const string NotInstalledNotificationMessage =
        "Apple Devices support is not installed. Open WeltaVio to install it.";

    /// <summary>
    /// Tag for the "repair + reconnect" toast that prompts the user to
    /// physically replug their iPhone after a repair. Dismissed by
    /// <see cref="OnDeviceConnected"/> once a device connects.
    /// </summary>
    private const string ReconnectNotificationTag = "repair-reconnect";

    private readonly IStatusBroadcaster _broadcaster;
    private readonly INotificationService _notifications;
    private readonly IAppleServiceRepairHelper _repairHelper;
    private readonly IDeviceDetector _deviceDetector;
    private readonly IDeviceRegistry _deviceRegistry;
    private readonly IUsbmuxSocketProbe _socketProbe;
    private readonly IServiceControllerProvider _serviceController;
    private readonly IAppleUsbDeviceProbe _usbDeviceProbe;
    private readonly IAppleDevicesInstallProbe _installProbe;
    private readonly IDirectMuxStatus? _directMux;
    private readonly object _stateLock = new();
    private System.Threading.Timer? _timer;
    private CancellationTokenSource? _serviceLifetimeCts;
    private UsbmuxdHealthState _currentState = UsbmuxdHealthState.Unknown;
    private IReadOnlyList<string> _currentStuckUdids = Array.Empty<string>();
    private int? _currentSocketDeviceCount;
    private int _stopped;
    private int _bootRepairAttempted;

    /// <summary>
    /// When the managed direct-mux provider is serving but an Apple USB device
    /// is not attached to it, the time when that gap began. Drives the
    /// <see cref="_driverMissingGrace"/> hold.
    /// </summary>
    private DateTime? _unattachedSince;

    /// <summary>
    /// The last health check's detection summary
    /// <c>(appleUsbCount, mux, muxDeviceCount, connectedHolds)</c>, so the
    /// summary line is emitted once per change rather than every
    /// <see cref="PollInterval"/> tick.
    /// </summary>
    private (int AppleUsbCount, string Mux, int? MuxDevices, int ConnectedHolds)? _lastDetectionSummary;

    /// <summary>
    /// UDIDs of devices the detector has reported connected and not yet
    /// disconnected. Their count is part of the detection summary.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _connectedUdids =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maximum time an Apple USB device may stay unattached to the managed
    /// direct mux before the health check reports it as a device error.
    /// Covers the reconnect window in which the cable has just been bounced.
    /// </summary>
    private readonly TimeSpan _driverMissingGrace = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How long the service waits, after a successful kill+relaunch, for the new
    /// usbmuxd to report a healthy state. If nothing happens inside this window we
    /// surface <see cref="RepairOutcome.CompletedButServicesStillWedged"/> so the caller
    /// can tell the user to replug or reboot.
    /// </summary>
    private readonly TimeSpan _postRepairObservationWindow;

    /// <summary>
    /// Poll interval inside the post-repair observation window. Faster than the
    /// steady-state <see cref="PollInterval"/>.
    /// </summary>
    private readonly TimeSpan _postRepairPollInterval;

    /// <summary>
    /// Completes once the boot-time auto-repair finishes. Test seam — production
    /// code never reads this.
    /// </summary>
    private System.Threading.Tasks.Task _bootRepairTask = System.Threading.Tasks.Task.CompletedTask;
    internal System.Threading.Tasks.Task BootRepairCompletion
    {
        // The boot task is written from a pool thread, so a volatile read is needed to see the
        // latest task.
        get { return System.Threading.Volatile.Read(in _bootRepairTask); }
    }

    /// <summary>
    /// Creates a new instance of <see cref="UsbmuxdHealthMonitor" />.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    /// <param name="broadcaster">Status broadcaster used to push state changes to IPC clients.</param>
    /// <param name="notifications">Notifications service used to surface system tray toasts.</param>
    /// <param name="repairHelper">Repair helper that elevates to kill+relaunch Apple
    /// Mobile Device Service. See <see cref="TryRepairAsync"/>.</param>
    /// <param name="deviceDetector">Device detector — used to re-scan when usbmuxd
    /// recovers so iPhones that were plugged in during an outage actually register.</param>
    /// <param name="deviceRegistry">Device registry — used to resolve friendly names
    /// for stuck devices when broadcasting <see cref="UsbmuxdStateChangedEvent"/>.</param>
    /// <param name="socketProbe">Probe for the usbmuxd listening socket.</param>
    /// <param name="serviceController">Provider for the classic Apple Mobile Device
    /// Service <see cref="ServiceController"/> status.</param>
    /// <param name="usbDeviceProbe">Enumerates Apple USB devices and detects
    /// per-device error states.</param>
    /// <param name="installProbe">Detects whether Apple Devices is installed. When
    /// absent and usbmuxd is not reachable, the monitor reports the not-installed state.</param>
    /// <param name="directMux">Managed direct-USB multiplexer status. When it is
    /// serving, its state replaces socket probing.</param>
    public UsbmuxdHealthMonitor(
        ILogger<UsbmuxdHealthMonitor> logger,
        IStatusBroadcaster broadcaster,
        INotificationService notifications,
        IAppleServiceRepairHelper repairHelper,
        IDeviceDetector deviceDetector,
        IDeviceRegistry deviceRegistry,
        IUsbmuxSocketProbe socketProbe,
        IServiceControllerProvider serviceController,
        IAppleUsbDeviceProbe usbDeviceProbe,
        IAppleDevicesInstallProbe installProbe,
        IDirectMuxStatus? directMux = null) : base(logger, "UsbmuxdHealthMonitor")
    {
        // The direct mux is optional. Null means health always comes from the classic service or
        // the socket.
        _directMux = directMux;
        _broadcaster = broadcaster ?? throw new ArgumentNullException(nameof(broadcaster));
        _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
        _repairHelper = repairHelper ?? throw new ArgumentNullException(nameof(repairHelper));
        _deviceDetector = deviceDetector ?? throw new ArgumentNullException(nameof(deviceDetector));
        _deviceRegistry = deviceRegistry ?? throw new ArgumentNullException(nameof(deviceRegistry));
        _socketProbe = socketProbe ?? throw new ArgumentNullException(nameof(socketProbe));
        _serviceController = serviceController ?? throw new ArgumentNullException(nameof(serviceController));
        _usbDeviceProbe = usbDeviceProbe ?? throw new ArgumentNullException(nameof(usbDeviceProbe));
        _installProbe = installProbe ?? throw new ArgumentNullException(nameof(installProbe));
        _postRepairObservationWindow = TimeSpan.FromSeconds(20);
        _postRepairPollInterval = TimeSpan.FromSeconds(1);
    }

    /// <summary>
    /// Test-only constructor exposing the post-repair observation window and
    /// poll interval so unit tests can shrink them. Production code uses the
    /// public constructor which keeps the default 20 s window.
    /// </summary>
    internal UsbmuxdHealthMonitor(
        ILogger<UsbmuxdHealthMonitor> logger,
        IStatusBroadcaster broadcaster,
        INotificationService notifications,
        IAppleServiceRepairHelper repairHelper,
        IDeviceDetector deviceDetector,
        IDeviceRegistry deviceRegistry,
        IUsbmuxSocketProbe socketProbe,
        IServiceControllerProvider serviceController,
        IAppleUsbDeviceProbe usbDeviceProbe,
        IAppleDevicesInstallProbe installProbe,
        TimeSpan postRepairObservationWindow,
        TimeSpan postRepairPollInterval,
        IDirectMuxStatus? directMux = null,
        TimeSpan? driverMissingGrace = null)
        : this(logger, broadcaster, notifications, repairHelper, deviceDetector, deviceRegistry,
            socketProbe, serviceController, usbDeviceProbe, installProbe, directMux)
    {
        _postRepairObservationWindow = postRepairObservationWindow;
        _postRepairPollInterval = postRepairPollInterval;
        // A null value keeps the 60 s default that the field initializer set.
        _driverMissingGrace = driverMissingGrace ?? _driverMissingGrace;
    }

    /// <summary>
    /// Gets the most recently observed health state of Apple Mobile Device Service.
    /// </summary>
    public UsbmuxdHealthState CurrentState
    {
        get { lock (_stateLock) return _currentState; }
    }

    /// <summary>
    /// Gets the device counts from the most recent detection summary, or
    /// <see langword="null"/> when no check has run yet. Item1 is the number of
    /// Apple-enumerated USB devices; Item2 is the mux-reported device count
    /// (<see langword="null"/> when usbmuxd was not reachable).
    /// </summary>
    public (int AppleUsbDeviceCount, int? MuxDeviceCount)? DetectionCounts
    {
        get
        {
            (int AppleUsbCount, string Mux, int? MuxDevices, int ConnectedHolds)? summary;
            lock (_stateLock) summary = _lastDetectionSummary;
            // Only the two counts are exposed. The mux label and the connected count stay internal
            // to the throttling.
            return summary is { } s ? (s.AppleUsbCount, s.MuxDevices) : null;
        }
    }

    /// <summary>
    /// Raised on each state transition. Subscribers are invoked synchronously on a
    /// background thread; handlers should not block.
    /// </summary>
    public event EventHandler<UsbmuxdHealthState>? StateChanged;

    /// <summary>
    /// Starts polling the Apple Mobile Device Service state at the configured interval.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // An already-cancelled token throws here, before any subscription or timer is created.
        cancellationToken.ThrowIfCancellationRequested();

        // A second start is a no-op, which keeps event handlers from being subscribed twice.
        if (_timer is not null)
        {
            LogDebug("StartAsync called but monitor is already running");
            return Task.CompletedTask;
        }

        // This clears a stop flag left over from an earlier StopAsync or Dispose, so ticks run
        // again after a restart.
        Interlocked.Exchange(ref _stopped, 0);
        LogInfo("Starting Apple Mobile Device Service health monitor (poll interval: {Interval}s)",
            (int)PollInterval.TotalSeconds);

        // The token is linked to the caller's token, so cancelling either one stops the boot
        // repair.
        _serviceLifetimeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        _deviceDetector.DeviceConnected += OnDeviceConnected;
        _deviceDetector.DeviceDisconnected += OnDeviceDisconnected;

        // The first check runs immediately instead of waiting a full 15 s for the first tick.
        FireAndForget("initial health check", async () => await PerformHealthCheckAsync().ConfigureAwait(false));

        _timer = new System.Threading.Timer(OnTimerTick, null, PollInterval, PollInterval);

        return Task.CompletedTask;
    }

    private void OnDeviceDisconnected(object? sender, DeviceEventArgs e)
    {
        var device = e.Device;
        if (device is not null)
        {
            // Removal is case-insensitive, matching the dictionary's comparer, so a UDID reported
            // in a different case still pairs up.
            _connectedUdids.TryRemove(device.Udid, out _);
        }
    }

    /// <summary>
    /// Records a newly connected iPhone and dismisses the "repair + reconnect"
    /// toast that <c>TryRepairAsync</c> may have left behind asking the user
    /// to physically replug.
    /// </summary>
    private void OnDeviceConnected(object? sender, DeviceEventArgs e)
    {
        var device = e.Device;
        if (device is not null)
        {
            // The dictionary is used as a set, and the value is never read. Re-adding an existing
            // UDID does not change the count.
            _connectedUdids[device.Udid] = 0;
        }

        try
        {
            // This runs on every connect, whether or not a repair ever sent the toast.
            _notifications.DismissNotification(ReconnectNotificationTag);
        }
        catch (Exception ex)
        {
            LogException(ex, "Failed to dismiss repair-reconnect toast after device connected");
        }
    }

    /// <summary>
    /// Stops polling the Apple Mobile Device Service state.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // The stop flag is set first, so ticks and in-flight checks skip their side effects while
        // teardown proceeds.
        Interlocked.Exchange(ref _stopped, 1);

        var cts = Interlocked.Exchange(ref _serviceLifetimeCts, null);
        if (cts is not null)
        {
            // Cancel can race with Dispose from another caller, so ObjectDisposedException is
            // ignored here.
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            cts.Dispose();
        }

        _deviceDetector.DeviceConnected -= OnDeviceConnected;
        _deviceDetector.DeviceDisconnected -= OnDeviceDisconnected;

        var timer = Interlocked.Exchange(ref _timer, null);
        if (timer is not null)
        {
            // The log line is written only by the call that actually owned the timer, so repeated
            // stops stay quiet.
            await timer.DisposeAsync().ConfigureAwait(false);
            LogInfo("Stopped Apple Mobile Device Service health monitor");
        }
    }

    /// <summary>
    /// Attempts to repair Apple Mobile Device Service and waits briefly to see if the
    /// USB stack recovers. See <see cref="RepairOutcome"/> for the three possible
    /// results (recovered / no elevation available / services still wedged).
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Outcome of the repair attempt.</returns>
    public async Task<RepairOutcome> TryRepairAsync(CancellationToken cancellationToken = default)
    {
        LogInfo("Manual repair requested");

        // A serving managed direct mux has no Apple service to kill+relaunch;
        // re-check health and report the result instead.
        if (_directMux?.IsServing == true)
        {
            // The check runs before the result is read. A state that is not Healthy, including
            // DeviceErrorState, maps to still wedged.
            await PerformHealthCheckAsync().ConfigureAwait(false);
            return CurrentState == UsbmuxdHealthState.Healthy
                ? RepairOutcome.Recovered
                : RepairOutcome.CompletedButServicesStillWedged;
        }

        var elevationSucceeded = await _repairHelper.TryRepairAsync(cancellationToken).ConfigureAwait(false);
        LogInfo("Manual repair kill+relaunch result: {Succeeded}", elevationSucceeded);

        if (!elevationSucceeded)
        {
            // The state is refreshed even when the relaunch could not run, so clients see the
            // current health alongside the NoElevationAvailable result.
            await PerformHealthCheckAsync().ConfigureAwait(false);
            return RepairOutcome.NoElevationAvailable;
        }

        var observedState = await WaitForRepairOutcomeAsync(cancellationToken).ConfigureAwait(false);
        // The observation loop stores nothing, so this full check is what updates the state,
        // broadcasts and toasts after a repair.
        await PerformHealthCheckAsync().ConfigureAwait(false);

        if (observedState == UsbmuxdHealthState.Healthy)
        {
            LogInfo("Repair recovered Apple stack — usbmuxd reports devices");
            return RepairOutcome.Recovered;
        }

        LogWarning(
            "Repair completed but Apple stack remains wedged after {Seconds}s — replug or Windows reboot required",
            (int)_postRepairObservationWindow.TotalSeconds);
        return RepairOutcome.CompletedButServicesStillWedged;
    }

    /// <summary>
    /// Polls the usbmuxd / Apple Mobile Device Service state until it returns Healthy
    /// or the post-repair observation window elapses. Returns the final observed
    /// state so the caller can decide which <see cref="RepairOutcome"/> applies.
    /// </summary>
    private async Task<UsbmuxdHealthState> WaitForRepairOutcomeAsync(CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + _postRepairObservationWindow;
        var latestState = UsbmuxdHealthState.Unknown;

        // The delay comes first so the relaunched service has time to start before the first
        // probe. With a 20 s window and 1 s polls, there are at most about 20 probes.
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                await Task.Delay(_postRepairPollInterval, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the last observed state is returned. If no probe ran yet that
                // state is Unknown, which the caller reports as still wedged.
                break;
            }

            // Probing directly means the intermediate states are neither broadcast nor stored.
            // Only the follow-up full check publishes the outcome.
            var probe = await ProbeServiceStateAsync().ConfigureAwait(false);
            latestState = probe.State;
            if (latestState == UsbmuxdHealthState.Healthy)
            {
                break;
            }
        }

        return latestState;
    }

    /// <summary>
    /// Disposes the health monitor and stops the background polling timer.
    /// </summary>
    public void Dispose()
    {
        var timer = Interlocked.Exchange(ref _timer, null);
        timer?.Dispose();

        var cts = Interlocked.Exchange(ref _serviceLifetimeCts, null);
        if (cts is not null)
        {
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
            cts.Dispose();
        }

        // The flag is set after the timer is gone. An already queued tick may still start one more
        // check.
        Interlocked.Exchange(ref _stopped, 1);
    }

    /// <summary>
    /// Test-only seam that drives a single health check synchronously. Production
    /// callers use the polling timer instead.
    /// </summary>
    internal void TriggerHealthCheckForTesting()
    {
        // Test-only synchronous seam — block here deliberately to keep tests deterministic.
        SafePerformHealthCheckAsync().GetAwaiter().GetResult();
    }

    private void OnTimerTick(object? state)
    {
        // A tick that was already queued when the timer was disposed returns here without work.
        if (Volatile.Read(ref _stopped) == 1)
        {
            return;
        }

        FireAndForget("health check tick", SafePerformHealthCheckAsync);
    }

    /// <summary>
    /// Entry point used by the timer tick. Wraps <see cref="PerformHealthCheckAsync"/>
    /// in a try/catch with a logged exception so a stray exception cannot
    /// escape and terminate the host process.
    /// </summary>
    private async Task SafePerformHealthCheckAsync()
    {
        try
        {
            await PerformHealthCheckAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogException(ex, "Unexpected error during usbmuxd health check");
        }
    }

    private async Task PerformHealthCheckAsync()
    {
        var probe = await ProbeServiceStateAsync().ConfigureAwait(false);
        var newState = probe.State;
        var reason = probe.ErrorMessage;
        var observedStuckUdids = probe.StuckUdids;
        var muxDeviceCount = probe.MuxDeviceCount;

        UsbmuxdHealthState previousState;
        IReadOnlyList<string> previousStuckUdids;
        int? previousSocketCount;
        bool stateChanged;
        bool stuckChanged;
        bool muxRose;
        lock (_stateLock)
        {
            previousState = _currentState;
            previousStuckUdids = _currentStuckUdids;
            previousSocketCount = _currentSocketDeviceCount;
            stateChanged = previousState != newState;
            stuckChanged = !UdidSetsEqual(previousStuckUdids, observedStuckUdids);
            // Rising-edge signal: a device just appeared in usbmuxd's list.
            // Bounded to a 0 → N transition so steady-state counts and count
            // drops don't trigger a rescan.
            muxRose = (previousSocketCount ?? 0) == 0
                && (muxDeviceCount ?? 0) > 0;
            if (stateChanged) _currentState = newState;
            if (stuckChanged) _currentStuckUdids = observedStuckUdids;
            // The count is stored on every check, even when the state is unchanged, so the rise
            // test always compares with the previous poll rather than the last state change.
            _currentSocketDeviceCount = muxDeviceCount;
        }

        // A change to the stuck set alone, with the same state, still rebroadcasts, so clients
        // always receive the current stuck list.
        var summaryChanged = stateChanged || stuckChanged;

        // The new state has already been recorded at this point. After StopAsync, a check that is
        // still in flight keeps the state current but skips every event, broadcast, toast and
        // rescan.
        if (Volatile.Read(ref _stopped) == 1)
        {
            return;
        }

        if (stateChanged)
        {
            LogInfo("Apple Mobile Device Service state changed: {Previous} -> {Current} (reason: {Reason})",
                previousState, newState, reason ?? "<none>");
        }

        // Log stuck-set changes for diagnosability.
        if (stuckChanged)
        {
            LogInfo(
                "Stuck device set changed: previous=[{Previous}] -> current=[{Current}]",
                string.Join(",", previousStuckUdids),
                string.Join(",", observedStuckUdids));
        }

        if (summaryChanged)
        {
            RaiseStateChanged(newState);
            BroadcastAsync(newState, reason, observedStuckUdids);
            UpdateUserFacingNotification(newState);
        }

        // A transition into an unhealthy state may have left the detector with a
        // cached "connected" snapshot that no longer matches reality. Drop it so the
        // detector re-builds on the next query. Limited to the transition (not every
        // check) so we don't re-probe on every poll.
        if (stateChanged && IsUnhealthy(newState))
        {
            FireAndForget(
                "invalidate device detector on usbmuxd-unavailable",
                () => _deviceDetector.InvalidateAsync(CancellationToken.None));
        }
        else if (stateChanged
            && newState == UsbmuxdHealthState.Healthy
            && IsUnhealthy(previousState))
        {
            // Usbmuxd just came back to life — rescan so iPhones plugged in while the
            // stack was down actually get registered instead of waiting for the user
            // to physically replug them.
            FireAndForget(
                "rescan devices after usbmuxd restored",
                () => _deviceDetector.RescanAsync(CancellationToken.None));
        }
        else if (muxRose)
        {
            // The mux can list a new device (count 0 → N) without the detector
            // seeing an arrival — rescan so it gets registered.
            LogInfo(
                "usbmuxd device count rose from {Previous} to {Current} — rescanning detector",
                previousSocketCount?.ToString() ?? "(none)",
                muxDeviceCount);
            // This branch runs only when there was no state transition, so a single check never
            // schedules two rescans.
            FireAndForget(
                "rescan devices after usbmuxd count rose",
                () => _deviceDetector.RescanAsync(CancellationToken.None));
        }

        // Auto-repair once per service lifetime: if the FIRST health check after the
        // service starts reports the stack unavailable, kick off kill+relaunch.
        if (previousState == UsbmuxdHealthState.Unknown
            && newState == UsbmuxdHealthState.ServiceUnavailable
            && Interlocked.CompareExchange(ref _bootRepairAttempted, 1, 0) == 0)
        {
            // Capture the service lifetime token so the repair stops polling
            // after shutdown.
            var bootRepairToken = _serviceLifetimeCts?.Token ?? CancellationToken.None;
            LogInfo("Apple stack unhealthy on first check after service startup — attempting auto-repair");
            // The repair runs on its own task so this health check can finish first.
            // TryRepairAsync calls PerformHealthCheckAsync again, but by then previousState is no
            // longer Unknown, so the repair cannot start itself a second time.
            Volatile.Write(ref _bootRepairTask, Task.Run(async () =>
            {
                try
                {
                    await TryRepairAsync(bootRepairToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    LogInfo("Boot-time auto-repair cancelled by service shutdown");
                }
                catch (Exception ex)
                {
                    LogException(ex, "Failed to {Operation}", "boot-time auto-repair");
                }
            }));
        }
    }

    /// <summary>
    /// Returns true when the probe state warrants surfacing the
    /// "iPhone connection unavailable" toast to the user.
    /// </summary>
    private static bool IsUnhealthy(UsbmuxdHealthState state)
        => state == UsbmuxdHealthState.ServiceUnavailable
        || state == UsbmuxdHealthState.NotInstalled;

    /// <summary>
    /// Returns true when at least one Apple USB device is present.
    /// </summary>
    /// <remarks>
    /// Assumes a device is present on probe failure.
    /// </remarks>
    private bool AnyAppleUsbDeviceAttached()
    {
        try
        {
            return _usbDeviceProbe.AnyAppleUsbDevicePresent();
        }
        catch (Exception ex)
        {
            LogDebug("Apple USB presence probe failed ({Message}); assuming a device is present", ex.Message);
            // Assuming a device is present errs toward reporting the stack unavailable rather than
            // hiding an outage.
            return true;
        }
    }

    /// <summary>
    /// Order-insensitive, case-insensitive set equality for UDID lists.
    /// </summary>
    private static bool UdidSetsEqual(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        if (a.Count != b.Count) return false;
        var setA = new HashSet<string>(a, StringComparer.OrdinalIgnoreCase);
        // The counts are compared first so that a strict subset is not reported as equal. Case is
        // ignored to match the UDID comparisons used elsewhere.
        return b.All(setA.Contains);
    }

    /// <summary>
    /// Probes Apple Mobile Device Service state. Uses the classic
    /// <see cref="ServiceController"/> reading when it reports a status, and otherwise
    /// falls through to a direct usbmuxd socket probe.
    ///
    /// Also consults the USB enumerator: when Apple USB devices report an error
    /// state, their UDIDs are returned so the tray can surface the stuck device(s).
    ///
    /// Returns the state, optional reason, the set of stuck device UDIDs and the
    /// mux-reported device count.
    /// </summary>
    private async Task<(UsbmuxdHealthState State, string? ErrorMessage, IReadOnlyList<string> StuckUdids, int? MuxDeviceCount)> ProbeServiceStateAsync()
    {
        // Managed direct mux: while it is serving, its state is the Apple
        // connection's health.
        var direct = _directMux;
        if (direct is not null && direct.IsServing)
        {
            // The direct path always returns a null mux count. While it serves, the stored count
            // is null, so a later socket reading above 0 counts as a rise.
            return ProbeDirectMux(direct.AttachedUdids);
        }

        // Not serving: clear any stale unattached hold so it isn't carried
        // into a later managed phase.
        _unattachedSince = null;

        ServiceControllerStatus? classicStatus = _serviceController.GetServiceStatus("Apple Mobile Device Service");

        if (classicStatus.HasValue && classicStatus.Value != ServiceControllerStatus.Running)
        {
            // A non-Running classic status can be stale while usbmuxd is still serving, so an
            // answering socket hands the decision to the socket probe below.
            var (nonRunningSocketOpen, _, _) = await _socketProbe.ProbeAsync().ConfigureAwait(false);
            if (nonRunningSocketOpen) classicStatus = null;
        }

        if (classicStatus.HasValue)
        {
            int? classicMuxCount = null;
            // The socket is probed only to fill in the summary line. The classic path always
            // returns a null count, so the rise-triggered rescan never fires from it.
            if (classicStatus.Value == ServiceControllerStatus.Running)
            {
                var (classicOpen, classicCount, _) = await _socketProbe.ProbeAsync().ConfigureAwait(false);
                classicMuxCount = classicOpen ? classicCount : null;
            }

            // Throttled to one line per content change so the poll cadence
            // stays quiet when nothing is happening.
            LogDetectionSummary(EnumerateAppleUsbDevices().Count, $"classic service {classicStatus.Value}", classicMuxCount);
            // When the classic status is used it decides the state. Any status other than
            // Running, Paused included, is reported as ServiceUnavailable; such a status reaches
            // this point only when the usbmuxd socket is not answering.
            return classicStatus.Value == ServiceControllerStatus.Running
                ? (UsbmuxdHealthState.Healthy, null, Array.Empty<string>(), null)
                : (UsbmuxdHealthState.ServiceUnavailable, $"Apple Mobile Device Service status is {classicStatus.Value}", Array.Empty<string>(), null);
        }

        // No classic service status, or a non-Running one with an answering socket: the usbmuxd
        // socket probe decides.
        var (socketOpen, socketDeviceCount, socketErrorMessage) = await _socketProbe.ProbeAsync().ConfigureAwait(false);
        if (!socketOpen)
        {
            LogDetectionSummary(EnumerateAppleUsbDevices().Count, "usbmuxd socket not responding", null);

            // No mux and Apple Devices isn't installed: report that so the
            // user is told to install it.
            if (!_installProbe.IsAppleDevicesInstalled())
            {
                return (UsbmuxdHealthState.NotInstalled, socketErrorMessage ?? "usbmuxd socket is not responding", Array.Empty<string>(), null);
            }

            // No device attached: nothing to drive, so stay quiet.
            if (!AnyAppleUsbDeviceAttached())
            {
                return (UsbmuxdHealthState.Healthy, null, Array.Empty<string>(), null);
            }

            return (UsbmuxdHealthState.ServiceUnavailable, socketErrorMessage ?? "usbmuxd socket is not responding", Array.Empty<string>(), null);
        }

        // Mux is alive → check the attached devices.
        var attached = EnumerateAppleUsbDevices();
        var stuck = StuckUdids(attached);
        var hasAttachedDevice = attached.Count > 0;

        LogDetectionSummary(attached.Count, "usbmuxd socket", socketDeviceCount);

        if (stuck.Count > 0)
        {
            return (UsbmuxdHealthState.ServiceUnavailable,
                "Apple device(s) on USB are in an error state: " + string.Join(", ", stuck),
                stuck,
                socketDeviceCount);
        }

        // Mux is alive, but usbmuxd has zero devices enumerated while Apple's
        // USB stack sees a real device.
        if (socketDeviceCount == 0 && hasAttachedDevice)
        {
            return (UsbmuxdHealthState.ServiceUnavailable,
                "Apple device detected on USB but not enumerated by Apple Devices",
                Array.Empty<string>(),
                socketDeviceCount);
        }

        return (UsbmuxdHealthState.Healthy, null, Array.Empty<string>(), socketDeviceCount);
    }

    /// <summary>
    /// Classifies the managed mux from the Apple USB devices and the UDIDs the
    /// mux reports as attached, instead of socket probing.
    /// </summary>
    private (UsbmuxdHealthState State, string? ErrorMessage, IReadOnlyList<string> StuckUdids, int? MuxDeviceCount) ProbeDirectMux(
        IReadOnlyCollection<string> attachedUdids)
    {
        var attached = EnumerateAppleUsbDevices();
        LogDetectionSummary(attached.Count, "direct mux", attachedUdids.Count);
        var stuck = StuckUdids(attached);

        if (stuck.Count > 0)
        {
            // The direct path reports stuck devices as DeviceErrorState, while the socket path
            // reports them as ServiceUnavailable. Only the socket path therefore raises the
            // unavailable toast and invalidates the detector.
            return (UsbmuxdHealthState.DeviceErrorState,
                "Apple device(s) on USB are in an error state: " + string.Join(", ", stuck),
                stuck,
                null);
        }

        // Compare UDIDs without hyphens so canonical and raw forms match.
        var attachedNormalized = attachedUdids
            .Select(u => u.Replace("-", ""))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unattached = attached
            .Where(d => d.Udid is not null && !attachedNormalized.Contains(d.Udid.Replace("-", "")))
            .Select(d => d.Udid!)
            .ToList();

        // The start time is kept for as long as at least one device stays unattached, and it is
        // cleared only once every device is attached. With the 60 s grace and 15 s polls, a gap
        // first seen at t=0 is reported at the t=60 tick. A gap that clears at t=45 and returns
        // starts counting from zero again.
        _unattachedSince = unattached.Count == 0
            ? null
            : _unattachedSince ?? DateTime.UtcNow;

        // A device without a mux attachment is tolerated for the grace window
        // (e.g. during a reconnect) before it is reported.
        if (_unattachedSince is { } since
            && DateTime.UtcNow - since >= _driverMissingGrace)
        {
            return (UsbmuxdHealthState.DeviceErrorState,
                "Apple device(s) on USB have no mux interface: " + string.Join(", ", unattached),
                Array.Empty<string>(),
                null);
        }

        return (UsbmuxdHealthState.Healthy, null, Array.Empty<string>(), null);
    }

    /// <summary>
    /// Emits the detection summary line (appleUsb / mux / muxDevices) once
    /// per change rather than every poll tick — the uncached USB enumeration
    /// and the mux probe both repeat identically at the 15-second cadence.
    /// </summary>
    private void LogDetectionSummary(int appleUsbCount, string mux, int? muxDeviceCount)
    {
        var summary = (appleUsbCount, mux, muxDeviceCount, _connectedUdids.Count);
        lock (_stateLock)
        {
            // The tuple comparison covers all four fields, so a change in the connected-device
            // count alone also logs a new line.
            if (_lastDetectionSummary == summary)
            {
                return;
            }

            _lastDetectionSummary = summary;
        }

        LogInfo("Device detection: appleUsb={AppleUsb} mux={Mux} muxDevices={MuxDevices} connected={Connected}",
            appleUsbCount, mux, muxDeviceCount?.ToString() ?? "n/a", summary.Item4);
    }

    /// <summary>
    /// Enumerates Apple USB devices via the configured probe, swallowing exceptions so a
    /// transient failure cannot break the health-poll loop.
    /// </summary>
    /// <remarks>Target: <see cref="OperatingSystem.IsWindows"/>.</remarks>
    private IReadOnlyList<AppleUsbDeviceInfo> EnumerateAppleUsbDevices()
    {
        try
        {
            return _usbDeviceProbe.EnumerateAppleUsbDevices();
        }
        catch (Exception ex)
        {
            LogDebug("Apple USB device probe failed ({Message}); treating as no devices", ex.Message);
            // An empty result means no stuck devices and appleUsb=0 in the summary, so an
            // enumeration failure can never by itself produce an error state.
            return Array.Empty<AppleUsbDeviceInfo>();
        }
    }

    /// <summary>
    /// Distinct device UDIDs that are reporting an Apple USB error. Callers
    /// surface these in the tray banner so the user knows which device needs to be
    /// re-plugged after a repair.
    /// </summary>
    /// <remarks>Target: <see cref="OperatingSystem.IsWindows"/>.</remarks>
    private static List<string> StuckUdids(IReadOnlyList<AppleUsbDeviceInfo> devices)
    {
        return devices
            .Where(d => d.HasError && d.Udid is not null)
            .Select(d => d.Udid!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private void RaiseStateChanged(UsbmuxdHealthState state)
    {
        try
        {
            // Handlers run synchronously on the checking thread, and one that throws only gets
            // logged, so the broadcast and toast still go out.
            StateChanged?.Invoke(this, state);
        }
        catch (Exception ex)
        {
            LogException(ex, "StateChanged event handler threw");
        }
    }

    private void BroadcastAsync(UsbmuxdHealthState state, string? errorMessage, IReadOnlyList<string> stuckUdids)
    {
        var available = state == UsbmuxdHealthState.Healthy;
        // Names are resolved here, on the checking thread, before the broadcast is queued, so the
        // event carries a fixed list.
        var devices = ResolveStuckDevices(stuckUdids);

        FireAndForget(
            "broadcast usbmuxd state change",
            () => _broadcaster.BroadcastUsbmuxdStateChangedAsync(
                available,
                false,
                false,
                available ? null : errorMessage,
                0,
                devices,
                CancellationToken.None));
    }

    /// <summary>
    /// Looks up each UDID in the device registry to recover a friendly name
    /// for the IPC event. Registry lookup failures fall back to UDID-only
    /// entries — a missing name shouldn't suppress the banner.
    /// </summary>
    private IReadOnlyList<StuckDeviceInfo> ResolveStuckDevices(IReadOnlyList<string> udids)
    {
        if (udids.Count == 0)
        {
            return Array.Empty<StuckDeviceInfo>();
        }

        var infos = new List<StuckDeviceInfo>(udids.Count);
        foreach (var udid in udids)
        {
            string? name = null;
            try
            {
                // Try the lookup with and without the canonical hyphen so the
                // device registry hits on either form.
                var device = _deviceRegistry.GetDevice(udid);
                name = device?.DeviceName;
                if (name is null)
                {
                    // A 24-character UDID with no hyphen, such as "AAAAAAAABBBBBBBBBBBBBBBB",
                    // becomes "AAAAAAAA-BBBBBBBBBBBBBBBB" (25 characters). Any other input is
                    // looked up unchanged a second time.
                    var collapsed = InsertCanonicalUdidHyphen(udid);
                    name = _deviceRegistry.GetDevice(collapsed)?.DeviceName;
                }
            }
            catch (Exception ex)
            {
                LogDebug(
                    "Device registry lookup failed for {Udid} ({Message}); broadcasting UDID only",
                    udid, ex.Message);
            }

            // A device is always listed, with a null name when neither lookup form is found or the
            // registry threw.
            infos.Add(new StuckDeviceInfo { Udid = udid, Name = name });
        }

        return infos;
    }

    /// <summary>
    /// Inserts a hyphen after the first 8 characters of a 24-character UDID that
    /// has none. Other inputs pass through unchanged.
    /// </summary>
    private static string InsertCanonicalUdidHyphen(string udid)
    {
        if (udid.Length == 24 && !udid.Contains('-'))
        {
            return udid.Substring(0, 8) + "-" + udid.Substring(8);
        }
        return udid;
    }

    private void UpdateUserFacingNotification(UsbmuxdHealthState state)
    {
        // Direct mux serving → the Apple Mobile Device Service instruction
        // toast would be a false alarm.
        if (IsUnhealthy(state) && _directMux?.IsServing != true)
        {
            var title = UnavailableNotificationTitle;
            var message = state == UsbmuxdHealthState.NotInstalled
                ? NotInstalledNotificationMessage
                : UnavailableNotificationMessage;
            // The toast is persistent and uses the same tag that the Healthy branch dismisses.
            FireAndForget(
                "send usbmuxd-unavailable toast",
                () => _notifications.SendInfoNotificationAsync(title, message, NotificationMode.Persistent, UnavailableNotificationTag));
        }
        else if (state == UsbmuxdHealthState.Healthy)
        {
            // Dismissal runs synchronously and its failure is only logged, so a broken
            // notification service cannot stop the check.
            try { _notifications.DismissNotification(UnavailableNotificationTag); }
            catch (Exception ex) { LogException(ex, "Failed to dismiss usbmuxd-unavailable toast"); }
        }
    }

    /// <summary>
    /// Fires-and-forgets an async side effect. Exceptions are logged rather than
    /// re-thrown so a stray exception does not escape into the host's task scheduler.
    /// </summary>
    /// <param name="op">Short operation name used in the log message.</param>
    /// <param name="action">Async work to run.</param>
    private void FireAndForget(string op, Func<Task> action)
    {
        // Task.Run keeps even the synchronous part of the action off the caller's thread, and
        // every failure ends up in the log.
        _ = Task.Run(async () =>
        {
            try
            {
                await action().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogException(ex, "Failed to {Operation}", op);
            }
        });
    }
}
