/*
 * Decides whether a backup for a device may proceed now or must be held. It reads the readiness
 * verdict in the device's current state snapshot and checks whether the backup was triggered
 * automatically or explicitly. A held outcome can broadcast an error event that the user sees as a
 * toast. For auto triggers in the WaitUsb state, the toast fires only after the state has lasted
 * past a configured threshold, and only once per episode; this is tracked in a per-device
 * dictionary. Every other state clears that dictionary entry, so the next WaitUsb episode can
 * toast again.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.IPC.Events;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Service.Backup;

/// <inheritdoc cref="IBackupReadinessGate"/>
public sealed class BackupReadinessGate : IBackupReadinessGate
{
    private readonly IDeviceStateView _stateView;
    private readonly IStatusBroadcaster _broadcaster;
    /// <summary>
    /// The full config is kept rather than copied values, so the toast threshold and pin cooldown
    /// are read on every evaluation.
    /// </summary>
    private readonly ServiceConfiguration _config;
    private readonly IDeviceRecordStore _recordStore;
    /// <summary>
    /// Injected clock used for both the WaitUsb hold duration and the Wi-Fi pin cooldown
    /// comparison.
    /// </summary>
    private readonly Func<DateTime> _clock;
    private readonly ILogger<BackupReadinessGate> _log;

    // udid -> the SinceUtc of the WaitUsb episode whose reconnect-over-USB toast we have
    // already raised. Only used for AUTO triggers; explicit triggers toast every time.
    private readonly ConcurrentDictionary<string, DateTime> _autoToastedSince =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Production-shape constructor; takes the full config so the clamped toast
    /// threshold can be read on every verdict.</summary>
    public BackupReadinessGate(
        IDeviceStateView stateView,
        IStatusBroadcaster broadcaster,
        ServiceConfiguration config,
        IDeviceRecordStore recordStore,
        Func<DateTime> clock,
        ILogger<BackupReadinessGate> log)
    {
        _stateView = stateView ?? throw new ArgumentNullException(nameof(stateView));
        _broadcaster = broadcaster ?? throw new ArgumentNullException(nameof(broadcaster));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _recordStore = recordStore ?? throw new ArgumentNullException(nameof(recordStore));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public async Task<BackupReadinessDecision> EvaluateAsync(
        string udid, BackupTrigger trigger, CancellationToken cancellationToken)
    {
        // A blank udid is not gated at all and proceeds.
        if (string.IsNullOrWhiteSpace(udid)) return BackupReadinessDecision.Proceed;

        var device = _stateView.TryGetDevice(udid);
        if (device is null)
        {
            // Clearing here means a device that disappears and later returns to WaitUsb is treated
            // as a new episode.
            _autoToastedSince.TryRemove(udid, out _);
            return BackupReadinessDecision.Proceed; // nothing reached yet -> normal failure path
        }

        var verdict = device.Readiness;
        switch (verdict.Readiness)
        {
            case BackupReadiness.Connected:
                _autoToastedSince.TryRemove(udid, out _);
                return BackupReadinessDecision.Proceed;

            case BackupReadiness.NeedsTrust:
                _autoToastedSince.TryRemove(udid, out _);
                // Unlike auto WaitUsb, this toast is raised on every evaluation while the device
                // needs trust, for both trigger kinds.
                await RaiseToastAsync(udid, "DEVICE_TRUST_REQUIRED",
                    "This device is reachable over Wi-Fi but not trusted. Connect it over USB and tap \"Trust\" to back it up.",
                    cancellationToken).ConfigureAwait(false);
                return BackupReadinessDecision.Hold;

            case BackupReadiness.Degraded:
                // Degraded ends any WaitUsb episode, so the dedupe entry is dropped even when this
                // branch then holds.
                _autoToastedSince.TryRemove(udid, out _);
                // AUTO dispatch holds while the Wi-Fi version exchange is pinned to USB.
                // Explicit triggers still proceed. Only the AUTO branch reads the store.
                if (trigger == BackupTrigger.Auto &&
                    WifiVersionExchangePinPolicy.IsWifiPinnedToUsb(
                        _recordStore.TryGet(udid)?.WifiVersionExchangeUnsupportedSinceUtc,
                        _clock(),
                        _config.Backup.WiFiVersionExchangePinCooldown))
                {
                    _log.LogInformation(
                        "Backup readiness HOLD for {Udid}: Wi-Fi version-exchange pinned to USB — " +
                        "its iOS version can't complete a Wi-Fi backup (#2066). Auto dispatch " +
                        "suppressed; USB and explicit Wi-Fi backups still proceed.",
                        udid);
                    return BackupReadinessDecision.Hold;
                }

                // Degraded with an explicit trigger, or with no active pin, proceeds.
                return BackupReadinessDecision.Proceed;

            case BackupReadiness.WaitUsb:
                // Leaves the dedupe entry in place; only this path reads or writes it.
                return await EvaluateWaitUsbAsync(udid, verdict, trigger, cancellationToken).ConfigureAwait(false);

            default:
                // Any readiness value not listed here proceeds.
                return BackupReadinessDecision.Proceed;
        }
    }

    private async Task<BackupReadinessDecision> EvaluateWaitUsbAsync(
        string udid, BackupReadinessVerdict verdict, BackupTrigger trigger, CancellationToken cancellationToken)
    {
        // Explicit Backup Now over Wi-Fi-only: toast reconnect-over-USB every time.
        if (trigger == BackupTrigger.Explicit)
        {
            // Explicit triggers skip both the threshold and the dedupe dictionary, so repeated
            // presses toast each time.
            _log.LogInformation("Backup readiness HOLD for {Udid}: WaitUsb on explicit backup — toasting reconnect-over-USB", udid);
            await RaiseToastAsync(udid, "DEVICE_UNREACHABLE_RECONNECT_USB",
                "This device is no longer reachable over Wi-Fi. Connect it over USB to back it up.",
                cancellationToken).ConfigureAwait(false);
            return BackupReadinessDecision.Hold;
        }

        var threshold = _config.DeviceState.ClampUnreachableToastThreshold();
        // For example, with a 5 minute threshold, a WaitUsb that began 2 minutes ago holds
        // silently, while one that began 6 minutes ago goes on to the toast check.
        var heldFor = verdict.HeldFor(_clock());
        if (heldFor < threshold)
        {
            _log.LogDebug("Backup readiness DEFER (silent) for {Udid}: WaitUsb held {Held} < threshold {Threshold}",
                udid, heldFor, threshold);
            return BackupReadinessDecision.Hold;
        }

        // Past the threshold — toast once per episode (per SinceUtc).
        if (!_autoToastedSince.TryGetValue(udid, out var toasted) || toasted != verdict.SinceUtc)
        {
            // Keyed on the episode start: another call in the same episode finds the same SinceUtc
            // and coalesces, while a new episode start toasts again.
            _autoToastedSince[udid] = verdict.SinceUtc;
            _log.LogInformation("Backup readiness HOLD for {Udid}: WaitUsb held {Held} >= threshold {Threshold} — toasting reconnect-over-USB (once)",
                udid, heldFor, threshold);
            await RaiseToastAsync(udid, "DEVICE_UNREACHABLE_RECONNECT_USB",
                "This device is no longer reachable over Wi-Fi. Connect it over USB to back it up.",
                cancellationToken).ConfigureAwait(false);
        }
        else
        {
            _log.LogDebug("Backup readiness HOLD for {Udid}: WaitUsb past threshold but already toasted this episode — coalescing", udid);
        }

        // Every WaitUsb path holds, whether toasted, coalesced or still under the threshold.
        return BackupReadinessDecision.Hold;
    }

    /// <summary>
    /// Toasts are sent as error events carrying the device udid, a code and the user-facing
    /// message.
    /// </summary>
    private System.Threading.Tasks.Task RaiseToastAsync(
        string udid, string code, string message, CancellationToken cancellationToken) =>
        _broadcaster.BroadcastErrorAsync(new ErrorEvent { DeviceUdid = udid, Code = code, Message = message }, cancellationToken);
}
