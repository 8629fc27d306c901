/*
 * Re-establishes device trust over USB when a Wi-Fi handshake reports stale escrow. A stale-escrow
 * signal for a device the pair-record authority still reports as paired only clears the stale
 * marker. Otherwise the device record is stamped stale, and either a re-pair starts at once
 * because USB is present, or the device is armed and the user is prompted to connect USB.
 * Device-state changes track USB presence per device, and a USB absent-to-present edge starts any
 * armed re-pair. Re-pairs run as tracked background tasks, one per device at a time, which Dispose
 * cancels and briefly waits on.
 */
using System.Collections.Concurrent;
using WeltaVio.Core.Enums;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
using WeltaVio.Service.Orchestration.StateHandlers;
using WeltaVio.Service.Trust;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Service.Backup;

public sealed class UsbTrustRefreshCoordinator : ComponentBase, IHostedService, IDisposable
{
    /// <summary>
    /// Dispose waits at most this long for running re-pairs and then returns whether or not they
    /// finished.
    /// </summary>
    private static readonly TimeSpan DisposeDrainTimeout = TimeSpan.FromSeconds(1);

    private readonly ITrustRefreshSignal _trustRefreshSignal;
    private readonly IDeviceStateView _stateView;
    private readonly IDeviceTrustOperations _trustOperations;
    private readonly INotificationService _notifications;
    private readonly IDeviceRecordStore _recordStore;
    private readonly IPairRecordAuthority _pairRecords;
    private readonly Func<DateTime> _utcNow;

    /// <summary>
    /// Devices armed for a re-pair on their next USB arrival (values unused); entries are removed
    /// only when a trust attempt succeeds.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pendingReTrust =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per-device guard: a second RunReTrustAsync for the same device returns at once while the
    /// first is running, and the finally block frees the slot.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _reTrustInFlight =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Last observed USB presence per device, kept so that only the absent-to-present edge triggers
    /// work; a missing entry counts as absent.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _usbPresent =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Running re-pair tasks keyed by an increasing sequence number, so Dispose can wait on them;
    /// each task removes its own entry when it completes.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> _inFlightTasks = new();
    private readonly CancellationTokenSource _shutdownCts = new();
    private long _inFlightSeq;
    private bool _disposed;

    public UsbTrustRefreshCoordinator(
        ITrustRefreshSignal trustRefreshSignal,
        IDeviceStateView stateView,
        IDeviceTrustOperations trustOperations,
        INotificationService notifications,
        IDeviceRecordStore recordStore,
        IPairRecordAuthority pairRecords,
        ILogger<UsbTrustRefreshCoordinator> logger,
        Func<DateTime>? utcNow = null)
        : base(logger, "USB Re-Trust")
    {
        _trustRefreshSignal = trustRefreshSignal ?? throw new ArgumentNullException(nameof(trustRefreshSignal));
        _stateView = stateView ?? throw new ArgumentNullException(nameof(stateView));
        _trustOperations = trustOperations ?? throw new ArgumentNullException(nameof(trustOperations));
        _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
        _recordStore = recordStore ?? throw new ArgumentNullException(nameof(recordStore));
        _pairRecords = pairRecords ?? throw new ArgumentNullException(nameof(pairRecords));
        _utcNow = utcNow ?? (() => DateTime.UtcNow);

        // Subscribing here means events can arrive before StartAsync; Dispose is the only place
        // that unsubscribes.
        _trustRefreshSignal.StaleEscrowDetected += OnStaleEscrowDetected;
        _stateView.DeviceStateChanged += OnDeviceStateChanged;
    }

    private void OnStaleEscrowDetected(object? sender, StaleEscrowDetectedArgs e)
    {
        // A Wi-Fi handshake can fail while the device is still paired. If the pair-record authority
        // still reports the device paired, the failure is treated as transient — never an unpair.
        // Stamping the health marker, arming the re-trust path, and posting the "connect USB" toast
        // only happen when the device is actually unpaired.
        if (_pairRecords.IsPaired(e.Udid))
        {
            ClearWifiTrustStale(e.Udid);
            LogInfo("Stale-escrow signal for {DeviceUdid} but the pair-record authority reports it still " +
                    "paired — treating as a transient Wi-Fi failure, NOT an unpair (no stamp, no USB re-trust prompt)",
                e.Udid);
            return;
        }

        StampWifiTrustStale(e.Udid);

        // USB already plugged in: no prompt — run the re-pair inline regardless of what we last observed.
        bool usbAlreadyPresent = e.IsUsbAlreadyPresent || IsUsbPresent(e.Udid);
        if (usbAlreadyPresent)
        {
            LogInfo("Stale escrow for {DeviceUdid} with USB already present — re-pairing inline", e.Udid);
            LaunchReTrust(e.Udid, showConnectedToast: false);
            return;
        }

        // Armed without a running task; the next USB edge seen in OnDeviceStateChanged runs the
        // re-pair, and the toast tag lets RunReTrustAsync dismiss this prompt.
        _pendingReTrust[e.Udid] = 0;
        LogInfo("Stale escrow for {DeviceUdid} with no USB — armed; prompting user to connect USB", e.Udid);
        _ = _notifications.SendInfoNotificationAsync(
            "Reconnect over USB",
            "This device needs to be reconnected to your PC with a USB cable once to re-establish trust for Wi-Fi backups.",
            NotificationMode.Prompt,
            ReconnectToastTag(e.Udid));
    }

    private void OnDeviceStateChanged(object? sender, DeviceStateChange change)
    {
        // A removal or empty snapshot forgets presence, so the next snapshot with USB counts as a
        // fresh arrival.
        if (change.Removed || change.Snapshot is null)
        {
            _usbPresent.TryRemove(change.Udid, out _);
            return;
        }

        // Self-heal: once the pair-record authority reports the device paired, clear the stale-escrow marker.
        if (_pairRecords.IsPaired(change.Udid))
        {
            ClearWifiTrustStale(change.Udid);
        }

        bool usbPresent = change.Snapshot.Transports.Contains(DeviceTransport.Usb);
        // Example: no entry, then a snapshot with USB gives wasPresent false and usbPresent true,
        // which fires the edge; a second USB snapshot does not.
        bool wasPresent = _usbPresent.TryGetValue(change.Udid, out var previous) && previous;
        _usbPresent[change.Udid] = usbPresent;

        // Edge only: USB just (re)appeared.
        if (usbPresent && !wasPresent)
        {
            // On USB arrival the needs-USB reminder is dismissed and its cooldown reset before any
            // armed re-pair starts.
            _notifications.DismissNotification(ErrorStateHandler.NeedsUsbReminderTag(change.Udid));
            _notifications.ResetCooldown("BackupNeedsUsb");
            TryCompletePendingReTrust(change.Udid);
        }
    }

    private bool IsUsbPresent(string udid)
    {
        var snapshot = _stateView.TryGetDevice(udid);
        return snapshot is not null && snapshot.Transports.Contains(DeviceTransport.Usb);
    }

    private void TryCompletePendingReTrust(string udid)
    {
        if (!_pendingReTrust.ContainsKey(udid))
        {
            return;
        }

        LogInfo("USB appeared for {DeviceUdid} with a pending re-trust — re-pairing", udid);
        LaunchReTrust(udid, showConnectedToast: true);
    }

    private void LaunchReTrust(string udid, bool showConnectedToast)
    {
        if (_disposed)
        {
            return;
        }

        var slot = Interlocked.Increment(ref _inFlightSeq);
        // The task is stored before the continuation is attached, so even an already-finished task
        // is added before its removal runs.
        var task = RunReTrustAsync(udid, showConnectedToast);
        _inFlightTasks[slot] = task;
        _ = task.ContinueWith(
            completed => _inFlightTasks.TryRemove(slot, out _),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private async Task RunReTrustAsync(string udid, bool showConnectedToast)
    {
        // The in-flight guard is taken before any work, so duplicate launches from the signal and
        // a USB edge collapse into one attempt.
        if (!_reTrustInFlight.TryAdd(udid, 0))
        {
            return;
        }

        try
        {
            _notifications.DismissNotification(ReconnectToastTag(udid));

            // The shutdown token is cancelled by Dispose; the resulting OperationCanceledException
            // is swallowed and the device stays armed.
            var trust = await _trustOperations.TrustAsync(udid, _shutdownCts.Token).ConfigureAwait(false);
            if (trust.Succeeded)
            {
                // Only success disarms the device; a failed outcome or exception leaves it armed
                // so the next USB arrival retries.
                _pendingReTrust.TryRemove(udid, out _);
                ClearWifiTrustStale(udid);
                LogInfo("Trust re-established for {DeviceUdid} over USB — returning to idle (re-dispatch via settled Wi-Fi)", udid);
                if (showConnectedToast)
                {
                    await _notifications.SendInfoNotificationAsync(
                        "Trust re-established", "Wi-Fi backups can resume for this device.", NotificationMode.Toast).ConfigureAwait(false);
                }
            }
            else
            {
                LogWarning("Re-pair for {DeviceUdid} did not complete ({Outcome}); staying armed for the next USB connection",
                    udid, trust.Outcome);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogError("Re-pair for {DeviceUdid} failed: {Error}; staying armed", udid, ex.Message);
        }
        finally
        {
            _reTrustInFlight.TryRemove(udid, out _);
        }
    }

    private void StampWifiTrustStale(string udid)
    {
        // A missing record is created, and an existing stamp is kept, so the marker holds the time
        // staleness was first seen.
        var record = _recordStore.TryGet(udid) ?? new DeviceRecord { Udid = udid };
        if (record.WifiTrustStaleSinceUtc is not null)
        {
            return;
        }

        _recordStore.Upsert(record with { WifiTrustStaleSinceUtc = _utcNow() });
    }

    private void ClearWifiTrustStale(string udid)
    {
        var record = _recordStore.TryGet(udid);
        // Clearing is skipped when there is no record or no stamp, so repeated clears do not write
        // to the store.
        if (record?.WifiTrustStaleSinceUtc is null)
        {
            return;
        }

        _recordStore.Upsert(record with { WifiTrustStaleSinceUtc = null });
    }

    private static string ReconnectToastTag(string udid) => $"retrust-usb-{udid}";

    public Task StartAsync(CancellationToken cancellationToken)
    {
        LogInfo("USB re-trust coordinator started; listening for stale-escrow signals");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Stopping is the same as disposing; the coordinator cannot be restarted afterwards.
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so that events still in flight reach LaunchReTrust and start nothing new.
        _disposed = true;
        _trustRefreshSignal.StaleEscrowDetected -= OnStaleEscrowDetected;
        _stateView.DeviceStateChanged -= OnDeviceStateChanged;

        try
        {
            _shutdownCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // Snapshot of the running tasks taken after cancellation; tasks launched concurrently may
        // be missed.
        var tasks = _inFlightTasks.Values.ToArray();
        if (tasks.Length > 0)
        {
            try
            {
                // Bounded wait: returns after DisposeDrainTimeout even if tasks are still running,
                // and faults surfacing here are ignored.
                Task.WhenAll(tasks).Wait(DisposeDrainTimeout);
            }
            catch (AggregateException)
            {
            }
        }

        _shutdownCts.Dispose();
    }
}
