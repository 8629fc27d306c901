using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
using WeltaVio.Service.Devices;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// Tries one Wi-Fi backup through the usbmux relay before the caller pins the device to USB.
/// </summary>
internal sealed class UsbmuxRelayFailover : ComponentBase, IUsbmuxRelayFailover
{
    private readonly LoggingHelper _log;
    private readonly ServiceConfiguration _config;
    private readonly IDeviceRecordStore _recordStore;
    private readonly IBackupReconnectSignal _reconnectSignal;
    private readonly INpsSemaphoreGuard _npsSemaphoreGuard;
    private readonly IDeviceStateView _stateView;
    private readonly IBackupWatchdogCoordinator _watchdogCoordinator;

    public UsbmuxRelayFailover(
        ILogger logger,
        ServiceConfiguration config,
        IDeviceRecordStore recordStore,
        IBackupReconnectSignal reconnectSignal,
        INpsSemaphoreGuard npsSemaphoreGuard,
        IDeviceStateView stateView,
        IBackupWatchdogCoordinator watchdogCoordinator)
        : base(logger, nameof(UsbmuxRelayFailover))
    {
        _log = new LoggingHelper(logger, nameof(UsbmuxRelayFailover));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _recordStore = recordStore ?? throw new ArgumentNullException(nameof(recordStore));
        _reconnectSignal = reconnectSignal ?? throw new ArgumentNullException(nameof(reconnectSignal));
        _npsSemaphoreGuard = npsSemaphoreGuard ?? throw new ArgumentNullException(nameof(npsSemaphoreGuard));
        _stateView = stateView ?? throw new ArgumentNullException(nameof(stateView));
        _watchdogCoordinator = watchdogCoordinator ?? throw new ArgumentNullException(nameof(watchdogCoordinator));
    }

    /// <summary>
    /// Used only for the failure log, to record whether a Wi-Fi transport entry existed when the
    /// relay failed.
    /// </summary>
    private bool HasWifiTransportEntry(string udid)
    {
        var snapshot = _stateView.TryGetDevice(udid);
        return snapshot is not null
            && snapshot.Transports.Contains(DeviceTransport.Wifi);
    }

    /// <summary>
    /// Bounded human label for a FAILED relay-open attempt's exception, folded into the
    /// escalation log line so the log answers why the relay could not open the lockdown.
    /// </summary>
    internal static string DescribeRelayOpenReach(Exception ex) => ex switch
    {
        WiFiDeviceNotReachableException => "lockdown open did not complete (no StartSession/StartService — likely no usbmux Network entry to relay through)",
        Netimobiledevice.DeviceLink.DeviceLinkException => "reached the device-link version-exchange, then FIN'd (same dead end as bare TCP)",
        OperationCanceledException => "cancelled before completing",
        _ => "unexpected failure before completing the backup",
    };

    /// <summary>
    /// Usbmux-relay failover for a Wi-Fi bare-TCP version-exchange FIN: switches the device record's
    /// Wi-Fi transport to the usbmux relay and runs ONE resume through it. Returns the successful
    /// BackupResult when the relayed backup completes (clearing the version-exchange pin and marking
    /// the device capable), or null when it cannot be tried (failover disabled, transport already
    /// usbmux, backup cancelled) or the relayed attempt failed. On a failure the original Wi-Fi
    /// transport is restored, the reason is logged and null is returned so the caller's existing
    /// pin path runs unchanged. The stall watchdogs are always drained before returning.
    /// </summary>
    public async Task<BackupResult?> TryFailoverAsync(
        BackupAttemptContext ctx, BackupAttemptState state, DeviceRecord rec,
        DateTime startTime, string backupPath,
        BackupResumeReentry reentry,
        CancellationToken cancellationToken)
    {
        var device = ctx.Device;
        // Skips the attempt when the record already uses the relay, so a failing device gets only
        // one relay try.
        if (!_config.Backup.EnableUsbmuxRelayFailover
            || rec.WifiBackupTransport == WifiBackupTransport.Usbmux)
            return null;

        if (cancellationToken.IsCancellationRequested)
            return null;

        // Written before the resume so that the resume opens its connection through the relay.
        _recordStore.UpsertSilent(rec with { WifiBackupTransport = WifiBackupTransport.Usbmux });
        _log.LogInfo(device,
            "Wi-Fi bare-TCP version-exchange FIN reached the pin threshold — trying ONE Wi-Fi backup over the usbmux Network-relay before pinning to USB (#2070)");
        using var relayResumeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Subscribe the device's reconnect signal before the resume runs, so a relay-confirmed
        // signal is not dropped.
        using var relayReconnectListenerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Registered before the resume starts; otherwise a reconnect signal raised during the
        // resume would be missed.
        _reconnectSignal.RegisterListener(device.Udid, relayReconnectListenerCts);
        try
        {
            // Runs exactly one resume; the catch below restores the transport instead of retrying.
            await reentry.RunResumeAsync(
                ctx, state, relayResumeCts, relayReconnectListenerCts, cancellationToken,
                true,
                false).ConfigureAwait(false);
            _log.LogInfo(device,
                "usbmux Network-relay Wi-Fi backup SUCCEEDED — the device works over Wi-Fi via the relay; NOT pinning to USB and keeping the relay as its Wi-Fi transport (#2070)");
            // The relay proved the device Wi-Fi-capable: clear the pin and mark it capable.
            reentry.ClearWifiVersionExchangePin(device.Udid);
            // Clearing the pin and marking the device capable are both needed, so future Wi-Fi
            // backups are neither pinned nor sent back into failover.
            reentry.MarkWifiVersionExchangeCapable(device.Udid);
            state.RecordedOutcome = BackupOutcomeReason.Completed;
            // Applies the transfer counters recorded in state to the result before returning it.
            return BackupOutcomeAssembler.ApplyTransferCounters(new BackupResult
            {
                Success = true,
                Message = "Backup completed successfully",
                BackupPath = backupPath,
                Duration = DateTime.UtcNow - startTime
            }, state);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            // A relay failure is not evidence the device can't do Wi-Fi: restore the original
            // Wi-Fi transport, log why the relay open failed, recover the NPS semaphore if stuck,
            // and return null so the caller's existing pin path runs unchanged.
            _recordStore.UpsertSilent(rec with { WifiBackupTransport = WifiBackupTransport.Wifi });
            // Gathered after the transport is restored and only used for the diagnostic log.
            var bareRelayOpenWifiEntry = HasWifiTransportEntry(device.Udid);
            var bareRelayOpenReach = DescribeRelayOpenReach(ex);
            var bareRelayOpenInner = ex.InnerException;
            _log.LogDevice(device, ex, Microsoft.Extensions.Logging.LogLevel.Warning,
                "usbmux Network-relay Wi-Fi backup was ALSO refused — host-side Wi-Fi options exhausted; pinning to USB as before (#2070). Relay failure: type={ExType} message=\"{ExMessage}\" inner={InnerType}:\"{InnerMessage}\"; usbmux Network entry existed for device={UsbmuxNetworkEntry}; open reached: {OpenReach}. The remaining lever is the iOS-26 packet capture.",
                ex.GetType().Name, ex.Message,
                bareRelayOpenInner?.GetType().Name ?? "(none)",
                bareRelayOpenInner?.Message ?? "(none)",
                bareRelayOpenWifiEntry,
                bareRelayOpenReach);
            // A failed relay attempt may leave the NPS semaphore held, so it is recovered before
            // falling back to the pin path.
            _npsSemaphoreGuard.RecoverIfStuck(device);
            return null;
        }
        finally
        {
            // Runs on every exit, including cancellation, so no listener stays registered for this
            // device.
            _reconnectSignal.UnregisterListener(device.Udid);
            // Cancel, then drain the relayed attempt's stall watchdogs before the sources are disposed.
            try { relayResumeCts.Cancel(); } catch { /* best effort */ }
            // Cancel first so the watchdogs stop; draining them before the using sources are
            // disposed keeps them from observing a disposed token.
            await _watchdogCoordinator.DrainStallWatchdogsAsync(device, state, relayResumeCts)
                .ConfigureAwait(false);
        }
    }
}
