using Netimobiledevice.DeviceLink;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Backup;
using WeltaVio.Service.Devices;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration;
using WeltaVio.Service.Trust;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// Owns all Wi-Fi-specific backup-resume and version-exchange PIN logic.
/// Extracted from <c>BackupAttemptExecutor</c>'s Wi-Fi branch.
/// <para>
/// What moved here:
/// <list type="bullet">
/// <item><c>HandleWifiEmptyReplyFinAsync</c> — the bounded "empty-reply FIN at
/// version exchange" in-place retry.</item>
/// <item><c>HandleWifiTransientTransportDropAsync</c> — the transient Wi-Fi drop
/// resume loop (stub-typed + Wi-D retry).</item>
/// <item><c>IsWifiStillReachableAsync</c> — device-state-only reachability poll.</item>
/// <item><c>ClearWifiVersionExchangePin</c> / <c>MarkWifiVersionExchangeCapable</c> —
/// pin management on success / capability proof.</item>
/// </list>
/// </para>
/// <para>
/// The cross-transport failover is reached via <c>relayFailover</c>.
/// </para>
/// <para>
/// Stateless singleton — no mutable session fields. All per-call state flows via
/// <see cref="BackupAttemptContext"/>.
/// </para>
/// </summary>
internal sealed class WifiTransportResumeHandler : ComponentBase, IWifiTransportResumeHandler
{
    private readonly LoggingHelper _log;
    private readonly ServiceConfiguration _config;
    private readonly IBackupReconnectSignal _reconnectSignal;
    private readonly INpsSemaphoreGuard _npsSemaphoreGuard;
    private readonly IDeviceRecordStore _recordStore;
    private readonly ITrustRefreshSignal _trustRefreshSignal;
    private readonly IDeviceStateView _stateView;
    private readonly IUsbTransportResumeHandler _usbResumeHandler;
    private readonly IUsbmuxRelayFailover _relayFailover;
    private readonly IReconnectNotifier _reconnectNotifier;
    private readonly IBackupAttemptDiagnostics _diagnostics;
    private readonly IBackupWatchdogCoordinator _watchdogCoordinator;

    public WifiTransportResumeHandler(
        Microsoft.Extensions.Logging.ILogger logger,
        ServiceConfiguration config,
        IBackupReconnectSignal reconnectSignal,
        INpsSemaphoreGuard npsSemaphoreGuard,
        IDeviceRecordStore recordStore,
        ITrustRefreshSignal trustRefreshSignal,
        IDeviceStateView stateView,
        IUsbTransportResumeHandler usbResumeHandler,
        IUsbmuxRelayFailover relayFailover,
        IReconnectNotifier reconnectNotifier,
        IBackupAttemptDiagnostics diagnostics,
        IBackupWatchdogCoordinator watchdogCoordinator)
        : base(logger, "WifiResumeHandler")
    {
        _log = new LoggingHelper(logger, "WifiResumeHandler");
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _reconnectSignal = reconnectSignal ?? throw new ArgumentNullException(nameof(reconnectSignal));
        _npsSemaphoreGuard = npsSemaphoreGuard ?? throw new ArgumentNullException(nameof(npsSemaphoreGuard));
        _recordStore = recordStore ?? throw new ArgumentNullException(nameof(recordStore));
        _trustRefreshSignal = trustRefreshSignal ?? throw new ArgumentNullException(nameof(trustRefreshSignal));
        _stateView = stateView ?? throw new ArgumentNullException(nameof(stateView));
        _usbResumeHandler = usbResumeHandler ?? throw new ArgumentNullException(nameof(usbResumeHandler));
        _relayFailover = relayFailover ?? throw new ArgumentNullException(nameof(relayFailover));
        _reconnectNotifier = reconnectNotifier ?? throw new ArgumentNullException(nameof(reconnectNotifier));
        _diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
        _watchdogCoordinator = watchdogCoordinator ?? throw new ArgumentNullException(nameof(watchdogCoordinator));
    }

    private bool IsUsbPresent(string udid) => _usbResumeHandler.IsUsbPresent(udid);

    /// <summary>
    /// Handles the Wi-Fi empty-reply-FIN version-exchange wedge with a bounded in-place
    /// retry: rather than surfacing a failure after ONE FIN, re-attempt the backup on a
    /// FRESH connection a few times with a short backoff, folded into this SAME attempt (no AL
    /// retry, no reentry consumed, no banner) and cancellable via the attempt token. The FIN is a
    /// transient nondeterministic wedge (CoreDeviceProxy/usbmuxd wi-fi listener: succeeds right upon
    /// restart, fails while running) — a fresh connection usually succeeds.
    /// </summary>
    public async Task<BackupResult> HandleWifiEmptyReplyFinAsync(
        BackupAttemptContext ctx,
        BackupAttemptState state,
        DateTime startTime,
        int attempt,
        string? backupPath,
        BackupTransientRetryStrategy retryStrategy,
        BackupResumeReentry reentry,
        CancellationToken cancellationToken)
    {
        var device = ctx.Device;
        // The retry count is clamped to 0..10, so a configured 25 runs 10 retries and a negative
        // value runs none. With 0 the loop is skipped and the method goes straight to the
        // reachability check and the pin policy, so even a single FIN can count toward the streak.
        var retryCount = Math.Clamp(_config.Backup.WiFiEmptyReplyFinRetryCount, 0, 10);
        var backoff = _config.Backup.WiFiEmptyReplyFinBackoff;

        // Flip the in-window "Reconnecting…" badge on BEFORE the wedge retries (Smart AL parity).
        bool reconnectingToastShown = false;
        // The toast is shown only when retries will actually run. The flag records whether it
        // appeared, so the outer finally dismisses only a toast this call put up, on every return
        // path including cancellation.
        if (retryCount > 0)
        {
            reconnectingToastShown =
                await _reconnectNotifier.TryShowReconnectingToastAsync(device, cancellationToken).ConfigureAwait(false);
        }
        try
        {
            for (int retry = 1; retry <= retryCount; retry++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    state.RecordedOutcome = BackupOutcomeReason.Cancelled;
                    return new BackupResult
                    {
                        Success = false,
                        Message = "Backup cancelled by user",
                        BackupPath = backupPath,
                        Duration = DateTime.UtcNow - startTime
                    };
                }

                // 2066 C: escalating backoff — base, 2×base, 4×base, … so it doesn't hammer the
                // device on a hard case.
                var delay = TransientTransportResumePolicy.EscalatingBackoffFor(retry, backoff);
                // With the base, 2×base, 4×base pattern, a 2 s base waits 2 s, 4 s and 8 s before
                // retries 1, 2 and 3. A zero or negative result skips the wait entirely instead of
                // calling Task.Delay.
                if (delay > TimeSpan.Zero)
                {
                    try
                    {
                        await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        state.RecordedOutcome = BackupOutcomeReason.Cancelled;
                        return new BackupResult
                        {
                            Success = false,
                            Message = "Backup cancelled by user",
                            BackupPath = backupPath,
                            Duration = DateTime.UtcNow - startTime
                        };
                    }
                }

                _log.LogWarning(device,
                    "Wi-Fi empty-reply-FIN at version exchange (transient wedge); re-attempting backup ({Retry}/{Max}) with a fresh connection",
                    retry, retryCount);

                // Fresh link + lockdown on the retry: the retry establishes
                // its own NIL/Lockdown; run on a child attempt CTS so teardown is independent.
                using var retryAttemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // There are two sources linked to the caller token, with separate roles.
                // retryAttemptCts is cancelled in the finally to tear down this retry's work.
                // retryCombinedCts is the one handed to the reconnect signal, so a device
                // reconnect can cancel the run without the caller's token being cancelled.
                using var retryCombinedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _reconnectSignal.RegisterListener(device.Udid, retryCombinedCts);
                try
                {
                    // Post-completion verification is skipped on this in-place retry path. A
                    // normal return from the resume is the only route to a successful result here.
                    await reentry.RunResumeAsync(ctx, state, retryAttemptCts, retryCombinedCts,
                        cancellationToken, true, false).ConfigureAwait(false);
                    _log.LogInfo(device, "Wi-Fi backup recovered after empty-reply-FIN retry {Retry}", retry);
                    // The pin is cleared first, resetting the FIN streak and the unsupported
                    // timestamp. The capability bit is then set separately, because clearing the
                    // pin leaves that bit untouched.
                    ClearWifiVersionExchangePin(device.Udid);
                    // A committed Wi-Fi backup is durable proof of Wi-Fi-lockdown
                    // capability — trust that over the timing-blind FIN heuristic.
                    MarkWifiVersionExchangeCapable(device.Udid);
                    state.RecordedOutcome = BackupOutcomeReason.Completed;
                    var retrySuccess = new BackupResult
                    {
                        Success = true,
                        Message = "Backup completed successfully",
                        BackupPath = backupPath,
                        Duration = DateTime.UtcNow - startTime
                    };
                    return BackupOutcomeAssembler.ApplyTransferCounters(retrySuccess, state);
                }
                catch (DeviceLinkException tail) when (
                    BackupConnectionPolicy.ShouldTreatAsCompletedAfterFinishedTail(
                        state.SnapshotReachedFinished, tail))
                {
                    // If the snapshot already reached its finished state, a device-link error in
                    // the tail is reported as a completed backup. This filter sits before the FIN
                    // filter, so such a tail never triggers another retry.
                    state.RecordedOutcome = BackupOutcomeReason.Completed;
                    return reentry.BuildCompletedAfterFinishedTail(
                        device, state, startTime, attempt, backupPath,
                        !IsUsbPresent(device.Udid), tail);
                }
                catch (DeviceLinkException e) when (BackupConnectionPolicy.IsEmptyReplyFin(e))
                {
                    // FIN persists on this retry — loop again (bounded above).
                }
                catch (DeviceLinkException e)
                {
                    // Transport is chosen by USB presence at the moment of failure, not by the
                    // transport the retry ran on. If USB is plugged in, the error is labelled USB.
                    string rTransport = IsUsbPresent(device.Udid) ? "USB" : "Wi-Fi";
                    _log.LogException(e, device,
                        "{Transport} retry {Retry}/{Max} failed with a non-empty-reply device link error — returning structured failure",
                        rTransport, retry, retryCount);
                    state.RecordedOutcome = BackupOutcomeReason.Fatal;
                    _npsSemaphoreGuard.RecoverIfStuck(device);
                    return new BackupResult
                    {
                        Success = false,
                        Message = $"Backup failed during {rTransport} retry: {e.Message}",
                        BackupPath = backupPath,
                        Duration = DateTime.UtcNow - startTime
                    };
                }
                catch (OperationCanceledException) when (
                    _reconnectSignal.ConsumeSignalledFlag(device.Udid)
                    && !cancellationToken.IsCancellationRequested)
                {
                    // This catch only applies when a reconnect was signalled and the caller did
                    // not cancel. The flag is consumed first because of short-circuit evaluation.
                    // A cancellation without the flag escapes this method as an exception.
                    return new BackupResult
                    {
                        Success = false,
                        IsTransientRetry = true,
                        Message = "Transient reconnect during Wi-Fi retry — recommend retry",
                        BackupPath = backupPath,
                        Duration = DateTime.UtcNow - startTime
                    };
                }
                finally
                {
                    // The listener is unregistered before the using blocks dispose
                    // retryCombinedCts. The attempt source is cancelled, with any error ignored,
                    // so stall watchdogs tied to it stop before they are drained.
                    _reconnectSignal.UnregisterListener(device.Udid);
                    try { retryAttemptCts.Cancel(); } catch { }
                    await _watchdogCoordinator.DrainStallWatchdogsAsync(device, state, retryAttemptCts)
                        .ConfigureAwait(false);
                }
            }

            // Exhausted — but a FIN here doesn't prove the device lacks Wi-Fi data-sync: the
            // exact same wedge on a brand-new device showed MobileSync supported +
            // Hostname/WiFiAddress present, a timing-dependent wedge, cleared by a usbmuxd restart.
            // Only pin the device to USB when the negative is CONFIRMED (the device became
            // Wi-Fi-unreachable during the retries — otherwise it most plausibly lacks Wi-Fi sync
            // entirely, or the host Wi-Fi is soft-blocked).
            var wifiStillReachable = await IsWifiStillReachableAsync(device, retryStrategy, cancellationToken)
                .ConfigureAwait(false);
            if (!wifiStillReachable)
            {
                // IsWifiStillReachableAsync also returns false on cancellation. The token is
                // checked here so a user cancel is reported as cancelled rather than as an
                // unreachable device.
                if (cancellationToken.IsCancellationRequested)
                {
                    state.RecordedOutcome = BackupOutcomeReason.Cancelled;
                    return new BackupResult
                    {
                        Success = false,
                        Message = "Backup cancelled by user",
                        BackupPath = backupPath,
                        Duration = DateTime.UtcNow - startTime
                    };
                }
                _npsSemaphoreGuard.RecoverIfStuck(device);
                _log.LogWarning(device,
                    "Wi-Fi empty-reply-FIN persisted after {Max} retries but the device is no longer Wi-Fi-reachable — treating as a transient reach failure (not stale-escrow), will retry",
                    retryCount);
                return new BackupResult
                {
                    Success = false,
                    IsTransientRetry = true,
                    Message = "Backup couldn't reach the device over Wi-Fi. It will retry — keep the device on the same network, or connect over USB.",
                    BackupPath = backupPath,
                    Duration = DateTime.UtcNow - startTime
                };
            }

            // Device is reachable but won't serve Wi-Fi sync — this hypothesis test can't be falsified
            // here (lockdownd's verdict is stable across immediate retries), so remember it provisionally
            // (diagnostics + operator signal) and pin only at the threshold.
            bool usbPresent = IsUsbPresent(device.Udid);
            // A device with no stored record starts from a fresh record holding only its Udid.
            // That means a zero FIN count and no capability bit, so the policy sees a first
            // occurrence.
            var fin = _recordStore.TryGet(device.Udid) ?? new DeviceRecord { Udid = device.Udid };
            // The policy returns three things: the incremented streak, whether the capability bit
            // vetoed a pin that the threshold would have triggered, and whether to pin. All later
            // branches depend only on these values.
            var (newStreak, suppressedByCapability, shouldPin) =
                Backup.WifiVersionExchangePinPolicy.OnExhaustedReachableFin(
                    fin.WifiVersionExchangeFinCount,
                    _config.Backup.WiFiVersionExchangePinThreshold,
                    fin.WifiVersionExchangeCapable);
            _npsSemaphoreGuard.RecoverIfStuck(device);
            // 2066 A1 UDID-correlation diagnostic (diagnostic-only, never pins): count Wi-Fi FIN
            // onsets historically temporally correlated with another device's USB-tunnel churn.
            _diagnostics.LogFinOnsetChurnCorrelation(device, newStreak);
            if (!shouldPin)
            {
                // The streak is persisted even when no pin is set, so repeated
                // exhausted-but-reachable attempts keep accumulating toward the threshold.
                _recordStore.UpsertSilent(fin with { WifiVersionExchangeFinCount = newStreak });
                var notPinnedReason = suppressedByCapability
                    ? "reached the pin threshold but is demonstrably Wi-Fi-capable (#2082 gate) — NOT pinning"
                    : "below the pin threshold";
                _log.LogWarning(device,
                    "Wi-Fi empty-reply-FIN persisted after {Max} retries (device still reachable, FIN streak {Count}/{Threshold}, {NotPinnedReason}) — capable-but-flaky, will retry automatically (USB present: {UsbPresent})",
                    retryCount, newStreak,
                    _config.Backup.WiFiVersionExchangePinThreshold, notPinnedReason, usbPresent);
                // This branch leaves IsTransientRetry set, so the attempt is retried automatically
                // rather than shown as a hard failure.
                _trustRefreshSignal.NotifyStaleEscrow(device.Udid, usbPresent);
                return new BackupResult
                {
                    Success = false,
                    IsTransientRetry = true,
                    Message = "Couldn't start the Wi-Fi backup — will retry. If it persists, connect the device over USB.",
                    BackupPath = backupPath,
                    Duration = DateTime.UtcNow - startTime
                };
            }

            // Before honouring a pin, try a usbmuxd relay — a non-iOS-16 device might actually
            // complete Wi-Fi over `_remoted`, which relay mode lets us prove. See IUsbmuxRelayFailover.cs.
            var relayResult = await _relayFailover
                .TryFailoverAsync(ctx, state, fin, startTime, backupPath, reentry, cancellationToken)
                .ConfigureAwait(false);
            // A non-null relay result ends the attempt as-is. In that case neither the streak nor
            // the unsupported timestamp is written, so the pin is recorded only when the relay
            // also fails.
            if (relayResult is not null)
            {
                return relayResult;
            }

            // Writing the timestamp is what establishes the pin. The result below has no
            // IsTransientRetry, unlike the other failure returns in this method.
            _recordStore.Upsert(fin with
            {
                WifiVersionExchangeFinCount = newStreak,
                WifiVersionExchangeUnsupportedSinceUtc = DateTime.UtcNow
            });
            _log.LogWarning(device,
                "Wi-Fi empty-reply-FIN persisted after {Max} retries and reached the pin threshold ({Count}/{Threshold}) — pinning this device to USB (its iOS version cannot complete a Wi-Fi version-exchange); NOT a trust problem (#2066)",
                retryCount, newStreak, _config.Backup.WiFiVersionExchangePinThreshold);
            return new BackupResult
            {
                Success = false,
                Message = "This device needs a USB connection to back up right now — Wi-Fi backup isn't connecting.",
                BackupPath = backupPath,
                Duration = DateTime.UtcNow - startTime
            };
        }
        finally
        {
            // Dismissal runs in the finally, so the badge is cleared on success, on every failure,
            // and when the relay path returns.
            if (reconnectingToastShown)
            {
                _reconnectNotifier.DismissReconnectingToast(device.Udid);
            }
        }
    }

    private async Task<bool> IsWifiStillReachableAsync(
        WeltaVio.Devices.Contracts.Models.Device device,
        BackupTransientRetryStrategy retryStrategy,
        CancellationToken cancellationToken)
    {
        // This reuses the same reconnect window as the transient-drop resume, so both paths wait
        // equally long for the device to reappear.
        var windowSeconds = _config.Backup.ReconnectWindowSeconds;
        try
        {
            // Device-state-only poll (no usbmux GetDevicesAsync) — the retry loop
            // already runs inside the in-process StatefulUsbmuxdClient serialized
            // window; a second usbmux call here would deadlock against the
            // single-connection client.
            await retryStrategy.WaitForWifiReachableAsync(device.Udid, windowSeconds, cancellationToken)
                .ConfigureAwait(false);
            return true;
        }
        catch (WiFiDeviceNotReachableException)
        {
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the wait is folded into "not reachable". Callers must check
            // their own token to tell the two cases apart.
            return false;
        }
    }

    /// <summary>
    /// Wi-D cross-transport resume: handles a mid-snapshot Wi-Fi transport
    /// drop (<see cref="System.IO.IOException"/>) by waiting for the device to return over Wi-Fi and
    /// re-running the backup incrementally on a fresh connection, up to the configured retry count.
    /// <para>
    /// This handler owns: the <see cref="WiFiDeviceNotReachableException"/> catch,
    /// <c>RecoverIfStuck(device)</c> on failure path, and <c>BackupAttemptEnded</c> log emission.
    /// </para>
    /// </summary>
    public async Task<BackupResult> HandleWifiTransientTransportDropAsync(
        BackupAttemptContext ctx,
        BackupAttemptState state,
        DateTime startTime,
        int attempt,
        string? backupPath,
        IOException initialException,
        BackupTransientRetryStrategy retryStrategy,
        BackupResumeReentry reentry,
        CancellationToken cancellationToken)
    {
        var device = ctx.Device;
        // The same 0..10 clamp applies here. With 0 the loop never runs and the method goes
        // straight to the exhausted result below, without attempting any resume.
        var retryCount = Math.Clamp(_config.Backup.WiFiTransientDropRetryCount, 0, 10);
        var backoff = _config.Backup.WiFiTransientDropBackoff;
        var reconnectWindow = _config.Backup.ReconnectWindowSeconds;

        _log.LogWarning(device,
            "[RETRY] Wi-Fi transient transport drop mid-backup (\"{Reason}\"); will re-establish + resume (incremental) up to {Max} time(s)",
            initialException.Message, retryCount);

        for (int retry = 1; retry <= retryCount; retry++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                state.RecordedOutcome = BackupOutcomeReason.Cancelled;
                return new BackupResult
                {
                    Success = false,
                    Message = "Backup cancelled by user",
                    BackupPath = backupPath,
                    Duration = DateTime.UtcNow - startTime
                };
            }

            // Backoff before the attempt (a short fixed window per retry).
            try
            {
                // Unlike the FIN path, this backoff is fixed rather than escalating, and it is
                // applied before every retry, including the first one.
                await Task.Delay(backoff, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                state.RecordedOutcome = BackupOutcomeReason.Cancelled;
                return new BackupResult
                {
                    Success = false,
                    Message = "Backup cancelled by user",
                    BackupPath = backupPath,
                    Duration = DateTime.UtcNow - startTime
                };
            }

            // Wait for the device to return over Wi-Fi. A re-pairing device (Wi-D still rebuilding)
            // is NOT an error — wait for it; it may need the user's tap. Abort on timeout.
            long elapsedMs;
            try
            {
                // Reachability is awaited before each resume. A device that does not return within
                // the window ends the whole attempt as transient-not-reachable instead of using up
                // the remaining retries.
                elapsedMs = await retryStrategy.WaitForWifiReachableAsync(
                    device.Udid, reconnectWindow, cancellationToken).ConfigureAwait(false);
                _log.LogInfo(device,
                    "[RETRY] Wi-Fi device reachable for resume attempt {Retry}/{Max} after {LatencyMs}ms (device-state view, no usbmux)",
                    retry, retryCount, elapsedMs);
            }
            catch (OperationCanceledException)
            {
                state.RecordedOutcome = BackupOutcomeReason.Cancelled;
                return new BackupResult
                {
                    Success = false,
                    Message = "Backup cancelled by user",
                    BackupPath = backupPath,
                    Duration = DateTime.UtcNow - startTime
                };
            }
            catch (WiFiDeviceNotReachableException notReachable)
            {
                _npsSemaphoreGuard.RecoverIfStuck(device);
                _log.LogWarning(device,
                    "[RETRY] Wi-Fi device did not return within {WindowSeconds}s after the transport drop — abandoning resume ({Reason})",
                    reconnectWindow, notReachable.Message);
                // Surface the same transient-retry result as the explicit not-reachable path so the picker
                // routes to the RETRY panel rather than a fatal banner.
                state.RecordedOutcome = BackupOutcomeReason.TransientNotReachable;
                _log.LogInfo(device, "[RETRY] BackupAttemptEnded Attempt={Attempt} Outcome=transient-not-reachable TotalBytes=0",
                    attempt);
                return new BackupResult
                {
                    Success = false,
                    IsTransientRetry = true,
                    Message = "Backup was interrupted by a Wi-Fi connection drop and the device didn't return on the network in time. It will retry — keep the device on the same network, or connect over USB.",
                    BackupPath = backupPath,
                    Duration = DateTime.UtcNow - startTime
                };
            }

            _log.LogInfo(device,
                "[RETRY] Wi-Fi transient-drop resume attempt {Retry}/{Max} with a fresh connection (incremental — resumes from snapshot)",
                retry, retryCount);

            using var retryAttemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Register a per-device "device reconnected" listener for this retry attempt — same
            // split-CTS pattern as the primary path; a second drop on the retry throws the same
            // signalled OCE.
            using var retryCombinedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _reconnectSignal.RegisterListener(device.Udid, retryCombinedCts);
            try
            {
                await reentry.RunResumeAsync(ctx, state, retryAttemptCts, retryCombinedCts,
                    cancellationToken, true, false).ConfigureAwait(false);
                var retryDuration = DateTime.UtcNow - startTime;
                _log.LogInfo(device, "Wi-Fi backup recovered + resumed after transient transport-drop retry {Retry}", retry);
                state.RecordedOutcome = BackupOutcomeReason.Completed;
                _log.LogInfo(device, "[RETRY] BackupAttemptEnded Attempt={Attempt} Outcome=success TotalBytes={TotalBytes}",
                    attempt, state.MidFlightKeepBytes + state.MidFlightStubBytes);
                var retrySuccess = new BackupResult
                {
                    Success = true,
                    Message = "Backup completed successfully",
                    BackupPath = backupPath,
                    Duration = retryDuration,
                    MidBackupBytesSaved = state.MidFlightStubBytes,
                    MidBackupFilesStubbed = state.MidFlightStubCount
                };
                return BackupOutcomeAssembler.ApplyTransferCounters(retrySuccess, state);
            }
            catch (IOException e) when (BackupTransientRetryStrategy.IsTransientTransportDrop(e))
            {
                _log.LogWarning(device,
                    "[RETRY] Wi-Fi transient-drop resume {Retry}/{Max} dropped again (\"{Reason}\")",
                    retry, retryCount, e.Message);
                // Loop again.
            }
            catch (OperationCanceledException) when (
                _reconnectSignal.ConsumeSignalledFlag(device.Udid) && !cancellationToken.IsCancellationRequested)
            {
                // Another reconnect signal during retry — recommend retry instead of
                // compound-recovering again. RecoverIfStuck to clear the in-progress guard.
                _npsSemaphoreGuard.RecoverIfStuck(device);
                return new BackupResult
                {
                    Success = false,
                    IsTransientRetry = true,
                    Message = "Transient reconnect during Wi-Fi resume — recommend retry",
                    BackupPath = backupPath,
                    Duration = DateTime.UtcNow - startTime
                };
            }
            catch (OperationCanceledException)
            {
                state.RecordedOutcome = BackupOutcomeReason.Cancelled;
                // The retry pass threw a non-signalled cancellation (real user cancel mid-resume):
                // clear the in-flight batch's suppression latch before returning.
                _npsSemaphoreGuard.RecoverIfStuck(device);
                return new BackupResult
                {
                    Success = false,
                    Message = "Backup cancelled by user",
                    BackupPath = backupPath,
                    Duration = DateTime.UtcNow - startTime
                };
            }
            catch (BackupEncryptionEnabledException encEx)
            {
                _log.LogWarning(device,
                    "Wi-Fi resume {Retry}/{Max} refused — the device has Encrypt Local Backup turned on.",
                    retry, retryCount);
                state.RecordedOutcome = BackupOutcomeReason.EncryptionEnabled;
                // Clear the in-flight batch's suppression latch.
                _npsSemaphoreGuard.RecoverIfStuck(device);
                return new BackupResult
                {
                    Success = false,
                    Message = encEx.Message,
                    BackupPath = backupPath,
                    Duration = DateTime.UtcNow - startTime,
                    ErrorCode = Core.IPC.Events.BackupErrorCode.EncryptionEnabled
                };
            }
            catch (Exception ex)
            {
                _log.LogException(ex, device,
                    "Wi-Fi transient-drop resume {Retry}/{Max} failed with a non-transient error", retry, retryCount);
                state.RecordedOutcome = BackupOutcomeReason.Fatal;
                // Clear the in-flight batch's suppression latch.
                _npsSemaphoreGuard.RecoverIfStuck(device);
                _log.LogInfo(device, "[RETRY] BackupAttemptEnded Attempt={Attempt} Outcome=fatal TotalBytes=0", attempt);
                return new BackupResult
                {
                    Success = false,
                    Message = $"Backup failed: {ex.Message}",
                    BackupPath = backupPath,
                    Duration = DateTime.UtcNow - startTime
                };
            }
            finally
            {
                _reconnectSignal.UnregisterListener(device.Udid);
                try { retryAttemptCts.Cancel(); } catch { }
                await _watchdogCoordinator.DrainStallWatchdogsAsync(device, state, retryAttemptCts)
                    .ConfigureAwait(false);
            }
        }

        // Reaching this point means every retry ended in a transient drop. The total bytes logged
        // are 0 even if earlier retries transferred data.
        _npsSemaphoreGuard.RecoverIfStuck(device);
        _log.LogWarning(device,
            "[RETRY] Wi-Fi transient transport drop persisted after {Max} in-place resume(s) — abandoning this attempt",
            retryCount);
        state.RecordedOutcome = BackupOutcomeReason.ResumeExhausted;
        _log.LogInfo(device, "[RETRY] BackupAttemptEnded Attempt={Attempt} Outcome=transient-exhausted TotalBytes=0",
            attempt);
        return new BackupResult
        {
            Success = false,
            IsTransientRetry = true,
            Message = "Backup was interrupted by a Wi-Fi connection drop and couldn't complete over Wi-Fi. It will retry — keep the device on the same network, or connect over USB.",
            BackupPath = backupPath,
            Duration = DateTime.UtcNow - startTime
        };
    }

    /// <summary>
    /// Version-exchange USB pin: drop the persisted pin on confirmed backup success —
    /// the pin was wrong for THIS device, and if it becomes right again the cheap Wi-Fi attempt
    /// should be back first.
    /// </summary>
    public void ClearWifiVersionExchangePin(string udid)
    {
        var record = _recordStore.TryGet(udid);
        // The write is skipped when there is no record or nothing to clear. As a result, a routine
        // successful backup does not rewrite the store.
        if (record is null || (record.WifiVersionExchangeFinCount == 0
            && record.WifiVersionExchangeUnsupportedSinceUtc is null))
        {
            return;
        }
        _recordStore.Upsert(record with
        {
            WifiVersionExchangeFinCount = Backup.WifiVersionExchangePinPolicy.OnBackupSuccess(),
            WifiVersionExchangeUnsupportedSinceUtc = null
        });
        // A placeholder Device carrying only the Udid is built solely so the per-device log
        // overload can be used. The other fields are empty strings.
        _log.LogInfo(new Device { Udid = udid, DeviceName = string.Empty, DeviceModel = string.Empty, ProductVersion = string.Empty },
            "Backup succeeded — cleared the Wi-Fi version-exchange USB pin / FIN streak (#2066)");
    }

    /// <summary>
    /// Remember that this device DID complete a Wi-Fi backup — durable proof it can
    /// serve the Wi-Fi-lockdown version-exchange a FIN-streak pin would otherwise
    /// forbid. <see cref="ClearWifiVersionExchangePin"/> wipes the fail-streak counter but
    /// preserves the capability bit.
    /// <para>
    /// Append-style upsert: skips the write when already marked — a later successful backup
    /// must not rewrite `%ProgramData%\WeltaVio\devices.json`.
    /// </para>
    /// </summary>
    public void MarkWifiVersionExchangeCapable(string udid)
    {
        var record = _recordStore.TryGet(udid);
        // A device with no stored record is never marked capable, because no new record is created
        // here. Skipping devices already marked makes repeated successes a no-op.
        if (record is null || record.WifiVersionExchangeCapable)
        {
            return;
        }
        _recordStore.UpsertSilent(record with { WifiVersionExchangeCapable = true });
        _log.LogInfo(
            "Wi-Fi backup completed — device Udid={Udid} is now durably marked Wi-Fi-version-exchange-capable; the #2066 USB pin will never apply to it (#2082)",
            udid);
    }

    /// <summary>
    /// Pin-clear hook for backup-success resolutions (including UPID-collision rescue):
    /// clears the version-exchange pin, then delegates to the original completion callback.
    /// </summary>
    public Func<Task>? WrapWithPinClear(string udid, Func<Task>? inner) =>
        async () =>
        {
            ClearWifiVersionExchangePin(udid);
            if (inner is not null)
            {
                await inner().ConfigureAwait(false);
            }
        };
}
