/*
 * Turns periodic device-list reads from the read-API transport into the title bar's
 * ShellDeviceStatus, raising StatusChanged on every update. Start publishes Connecting and starts
 * a timer that fires at once and then every interval. Each tick first marks an outdated Connected
 * status as Disconnected, then polls once. Overlapping polls are skipped through an interlocked
 * flag. Fields are guarded by _gate, while events are raised outside the lock. When nothing is
 * selected, the device picked by the first successful projection is adopted and announced through
 * SelectionResolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Devices.Contracts.Models.Dtos;
using Serilog;

namespace WeltaVio.App.Shell.TitleBar;

public sealed class ServicePollingDeviceStatusSource : IShellDeviceStatusSource, IDisposable
{
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// With the default 5 s interval, a Connected status becomes stale once the last success is
    /// more than 15 s old.
    /// </summary>
    private const int StaleIntervalMultiplier = 3;

    private readonly IShellReadApiTransport _transport;
    private readonly TimeSpan _interval;
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();
    private DateTimeOffset? _lastSuccessUtc;
    private ShellDeviceStatus _current = ShellDeviceStatus.Disconnected;
    private CancellationTokenSource? _cts;
    private Timer? _timer;
    /// <summary>
    /// 1 while a poll is in flight, otherwise 0; switched with Interlocked so that a timer tick
    /// overlapping a slow poll returns at once.
    /// </summary>
    private int _polling;
    /// <summary>
    /// Last successful device list, kept so SelectDevice can re-project at once without waiting for
    /// the next poll.
    /// </summary>
    private IReadOnlyList<DeviceInfo> _lastDevices = System.Array.Empty<DeviceInfo>();
    private string? _selectedUdid;
    private bool _disposed;

    public ServicePollingDeviceStatusSource(
        IShellReadApiTransport transport,
        TimeSpan? interval = null,
        TimeProvider? timeProvider = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _interval = interval ?? DefaultInterval;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public event Action<ShellDeviceStatus>? StatusChanged;

    public event Action<string>? SelectionResolved;

    public event Action? ConvergenceCheckRequested;

    public ShellDeviceStatus Current
    {
        get
        {
            lock (_gate)
                return _current;
        }
    }

    public void SelectDevice(string? deviceUdid)
    {
        IReadOnlyList<DeviceInfo> devices;
        lock (_gate)
        {
            // Choosing the same UDID again does nothing. Null is accepted and clears the
            // selection, which the next poll then fills again.
            if (string.Equals(_selectedUdid, deviceUdid, StringComparison.Ordinal))
                return;

            _selectedUdid = deviceUdid;
            devices = _lastDevices;
        }

        // With no devices known yet, the new selection takes effect on the next poll.
        if (devices.Count > 0)
            SetStatus(ProjectStatus(devices, deviceUdid));
    }

    public void Start()
    {
        lock (_gate)
        {
            // Start does nothing after Dispose or while running. Stop clears _timer, so Start can
            // begin again afterwards.
            if (_disposed || _timer is not null)
                return;

            _cts = new CancellationTokenSource();
            SetStatus(ShellDeviceStatus.Connecting);
            // The callback discards the task. PollOnceAsync catches its own failures and turns
            // them into a Disconnected status.
            _timer = new Timer(_ => _ = TickAsync(), state: null, dueTime: TimeSpan.Zero, period: _interval);
        }
    }

    public void Stop()
    {
        Timer? timer;
        CancellationTokenSource? cts;
        lock (_gate)
        {
            timer = _timer;
            cts = _cts;
            _timer = null;
            _cts = null;
        }

        // Fields are detached under the lock and cancelled outside it. An in-flight poll then ends
        // with OperationCanceledException, which leaves the status unchanged.
        cts?.Cancel();
        timer?.Dispose();
        cts?.Dispose();
    }

    public async Task TickAsync()
    {
        // The stale check runs even when the poll that follows is skipped because an earlier one
        // is still running.
        DegradeIfStale();
        await PollOnceAsync().ConfigureAwait(false);
    }

    // A "Connected" status whose last successful poll is older than StaleIntervalMultiplier
    // intervals (or that never had one) is degraded to Disconnected, so the title bar does not
    // keep showing a frozen, last-known state.
    internal void DegradeIfStale()
    {
        bool stale;
        lock (_gate)
        {
            // Example: interval 5 s, last success at t=0, now t=16 s. Then 16 s > 15 s, so the
            // status is stale. Connecting and Disconnected are never degraded here.
            stale = _current.Connection == ShellConnectionStatus.Connected
                    && (_lastSuccessUtc is null
                        || _timeProvider.GetUtcNow() - _lastSuccessUtc.Value > _interval * StaleIntervalMultiplier);
        }

        if (stale)
            SetStatus(ShellDeviceStatus.Disconnected);
    }

    public async Task PollOnceAsync()
    {
        if (Interlocked.CompareExchange(ref _polling, 1, 0) != 0)
            return;

        CancellationToken cancellationToken;
        lock (_gate)
            cancellationToken = _cts?.Token ?? CancellationToken.None;

        try
        {
            var devices = await _transport.GetDevicesAsync(cancellationToken).ConfigureAwait(false);

            IReadOnlyList<DeviceInfo> captured;
            string? selectedNow;
            lock (_gate)
            {
                // A null list from the transport is treated as empty. Only a successful read
                // updates _lastDevices and _lastSuccessUtc.
                captured = devices ?? System.Array.Empty<DeviceInfo>();
                _lastDevices = captured;
                selectedNow = _selectedUdid;
                _lastSuccessUtc = _timeProvider.GetUtcNow();
            }

            var snapshot = ProjectStatus(captured, selectedNow);
            SetStatus(snapshot);

            // With no selection held yet, the device the projection resolved becomes the
            // selection and is reported via SelectionResolved; an existing selection is never
            // replaced here.
            if (selectedNow is null && !string.IsNullOrEmpty(snapshot.DeviceUdid))
            {
                AdoptResolvedSelection(snapshot.DeviceUdid);
            }
            else if (ConvergenceCheckRequested is { } convergeCheck)
            {
                // Raised when a selection already exists or the projection found no UDID.
                convergeCheck();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure publishes Disconnected. The last device list and success time stay
            // as they were.
            Log.Debug(ex, "[Shell] Device-status poll failed; degrading title bar to Disconnected.");
            SetStatus(ShellDeviceStatus.Disconnected);
        }
        finally
        {
            Interlocked.Exchange(ref _polling, 0);
        }
    }

    internal static ShellDeviceStatus ProjectStatus(
        IReadOnlyList<DeviceInfo>? devices,
        string? selectedUdid = null)
    {
        if (devices is null || devices.Count == 0)
        {
            // An empty list still counts as Connected, since the service answered, but with no
            // name or UDID.
            return new ShellDeviceStatus(null, null, ShellConnectionStatus.Connected);
        }

        // An empty selection, or one that matches no UDID by ordinal comparison, falls through to
        // the fallback.
        var chosen = string.IsNullOrEmpty(selectedUdid)
            ? null
            : devices.FirstOrDefault(d => string.Equals(d.Udid, selectedUdid, StringComparison.Ordinal));

        // Fallback: the first connected device, else the first entry. Example: [A not connected, B
        // connected] with no selection picks B.
        chosen ??= devices.FirstOrDefault(d => d.IsConnected) ?? devices[0];

        // Blank names and UDIDs become null, so the status carries no whitespace-only values.
        var name = string.IsNullOrWhiteSpace(chosen.DeviceName) ? null : chosen.DeviceName;
        var udid = string.IsNullOrWhiteSpace(chosen.Udid) ? null : chosen.Udid;
        // The chips get the requested selection, not the fallback choice.
        var chips = ShellDeviceChipProjector.Project(devices, selectedUdid);

        return new ShellDeviceStatus(name, udid, ShellConnectionStatus.Connected, chips);
    }

    private void AdoptResolvedSelection(string deviceUdid)
    {
        lock (_gate)
        {
            // SelectDevice may have set a selection since the poll took its snapshot. The explicit
            // choice then wins and no event is raised.
            if (_selectedUdid is not null)
                return;

            _selectedUdid = deviceUdid;
        }

        SelectionResolved?.Invoke(deviceUdid);
    }

    private void SetStatus(ShellDeviceStatus status)
    {
        // StatusChanged fires on every set, even when the value is unchanged, and runs on the
        // caller's thread: the timer thread or the SelectDevice caller.
        lock (_gate)
            _current = status;

        StatusChanged?.Invoke(status);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
        }

        // The transport is disposed here even if it was passed in by the caller.
        Stop();
        (_transport as IDisposable)?.Dispose();
    }
}
