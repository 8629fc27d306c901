using Microsoft.Extensions.Logging;
using Netimobiledevice;
using Netimobiledevice.Lockdown;
using Netimobiledevice.Lockdown.Pairing;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Devices.HostInterop.DeviceState;

internal sealed class DeviceTrustOperations : IDeviceTrustOperations
{
    /// <summary>
    /// How long <see cref="PairOnceAsync"/> waits for the pairing handshake to complete -- long enough
    /// for the user to notice the prompt, unlock the device and tap Trust.
    /// </summary>
    private static readonly TimeSpan PairHandshakeTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Connect deadline for the TCP retry of a remote unpair, used by the default
    /// <see cref="_openUnpairWifi"/> opener.
    /// </summary>
    private const int WifiUnpairConnectTimeoutMs = 3000;

    /// <summary>
    /// Customer-facing reason a Trust cannot complete when the device is not reachable over USB:
    /// pairing is a USB-only operation.
    /// </summary>
    internal const string TrustRequiresUsbMessage =
        "Trust requires USB -- connect the device via USB to pair (Wi-Fi pairing of an unpaired device is not supported).";

    private readonly IDeviceRecordStore _store;
    private readonly ILogger<DeviceTrustOperations> _log;

    /// <summary>
    /// Opens a <see cref="LockdownClient"/> over USBMUX for the given UDID, used for pairing.
    /// Production uses <see cref="MobileDevice.CreateUsingUsbmux"/>; tests inject a factory.
    /// </summary>
    private readonly Func<string, LockdownClient> _openUsbmux;

    /// <summary>
    /// Opens the lockdown session used to send the remote Unpair over USB. Defaults to the same
    /// function as <see cref="_openUsbmux"/>.
    /// </summary>
    private readonly Func<string, LockdownClient> _openUnpairUsb;

    /// <summary>
    /// Opens the lockdown session used to retry the remote Unpair over TCP after the USB leg fails.
    /// Defaulted to a TCP connect bounded by <see cref="WifiUnpairConnectTimeoutMs"/>.
    /// </summary>
    private readonly Func<string, string, Task<LockdownClient>> _openUnpairWifi;

    /// <summary>
    /// Constructs the production trust-operations instance with default (live) USBMUX seams.
    /// </summary>
    public DeviceTrustOperations(IDeviceRecordStore store, ILogger<DeviceTrustOperations> log)
        : this(store, log, udid => MobileDevice.CreateUsingUsbmux(udid)) { }

    /// <summary>Single-seam test convenience: one open function serves BOTH USB seams.</summary>
    internal DeviceTrustOperations(
        IDeviceRecordStore store,
        ILogger<DeviceTrustOperations> log,
        Func<string, LockdownClient> openUsbmux)
        : this(store, log, openUsbmux, openUsbmux, null) { }

    internal DeviceTrustOperations(
        IDeviceRecordStore store,
        ILogger<DeviceTrustOperations> log,
        Func<string, LockdownClient> openUsbmux,
        Func<string, LockdownClient> openUnpairUsb,
        Func<string, string, Task<LockdownClient>>? openUnpairWifi)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _openUsbmux = openUsbmux ?? throw new ArgumentNullException(nameof(openUsbmux));
        _openUnpairUsb = openUnpairUsb ?? throw new ArgumentNullException(nameof(openUnpairUsb));
        // A null Wi-Fi opener falls back to a live TCP lockdown connect on port 62078, bounded by
        // WifiUnpairConnectTimeoutMs. Only this seam is optional, so both test constructors can
        // leave it live.
        _openUnpairWifi = openUnpairWifi ?? (static async (ip, udid) => await MobileDevice.CreateUsingTcpAsync(
            ip, udid, "Netimobiledevice", false, null, "", null, "", 62078,
            WifiUnpairConnectTimeoutMs).ConfigureAwait(false));
    }

    /// <summary>
    /// Establishes trust with the device identified by <paramref name="udid"/> over USBMUX. A device
    /// not reachable over USB yields <see cref="TrustOutcome.Error"/> with <see cref="TrustRequiresUsbMessage"/>.
    /// Any other thrown exception is logged and returned as <see cref="TrustOutcome.Error"/>.
    /// </summary>
    public async Task<TrustOperationResult> TrustAsync(string udid, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(udid))
        {
            // A null UDID is normalised to an empty string so the result never carries null.
            return new TrustOperationResult(udid ?? string.Empty, TrustOutcome.Error, "a device UDID is required");
        }

        // Self-heal is enabled only for this top-level call.
        var result = await PairOnceAsync(udid, allowSelfHeal: true, cancellationToken).ConfigureAwait(false);
        new LoggingHelper(_log, "DeviceTrust").LogDeviceUdid(
            udid, LogLevel.Information, "trust outcome {Outcome}: {Detail}", result.Outcome, result.Message ?? "<none>");
        return result;
    }

    private async Task<TrustOperationResult> PairOnceAsync(
        string udid, bool allowSelfHeal, CancellationToken cancellationToken)
    {
        var needsUnlock = false;
        try
        {
            using var client = _openUsbmux(udid);
            // Progress<T> posts callbacks through the captured synchronization context, or the
            // thread pool when there is none, so needsUnlock may be written after PairAsync
            // returns. It is read only on the timeout path.
            var progress = new Progress<PairingState>(state =>
            {
                switch (state)
                {
                    case PairingState.WaitingForPermission:
                        _log.LogInformation("trust: waiting for the user to tap 'Trust' on {Udid}...", udid);
                        break;

                    case PairingState.WaitingForPasscode:
                        needsUnlock = true;
                        _log.LogWarning(
                            "trust: {Udid} is LOCKED -- unlock the device; pairing continues automatically.", udid);
                        break;

                    default:
                        _log.LogDebug("trust: {Udid}: {State}", udid, state);
                        break;
                }
            });

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source fires on either the caller's token or the 60-second handshake
            // deadline. The catch filter below uses this to tell the two apart.
            timeoutCts.CancelAfter(PairHandshakeTimeout);
            bool ok;
            try
            {
                // PairAsync returning false, as opposed to throwing, is treated as a declined or
                // incomplete handshake.
                ok = await client.PairAsync(progress, timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested
                                                     && !cancellationToken.IsCancellationRequested)
            {
                // The needsUnlock flag set by the progress callback decides whether the timeout is
                // blamed on a locked device or an unanswered prompt.
                var reason = needsUnlock ? "the device was not unlocked in time" : "the Trust prompt was not answered in time";
                return new TrustOperationResult(udid, needsUnlock ? TrustOutcome.NotUnlocked : TrustOutcome.TimedOut,
                    $"timed out after {PairHandshakeTimeout.TotalSeconds:F0}s -- {reason}");
            }

            if (!ok)
            {
                return new TrustOperationResult(udid, TrustOutcome.Declined,
                    "the device declined the Trust prompt or the handshake did not complete");
            }

            // The trust flag is persisted only after a successful handshake. Every failure path
            // leaves the store as it was.
            RecordTrust(udid, TrustState.Trusted);
            return new TrustOperationResult(udid, TrustOutcome.Success, null);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("authenticat", StringComparison.OrdinalIgnoreCase))
        {
            // The device rejects the existing pairing record as stale: unpair (USB first, then
            // Wi-Fi) and try a fresh pair exactly once.
            if (allowSelfHeal)
            {
                _log.LogWarning("trust: {Udid} has a STALE pairing the device won't authenticate -- unpairing and re-pairing to establish a fresh record...", udid);
                // The outcome of this unpair is only logged. The fresh pair is attempted whether
                // or not the device confirmed the Unpair.
                var unpair = await TryUnpairAcrossTransportsAsync(udid, cancellationToken).ConfigureAwait(false);
                _log.LogInformation("trust: stale-pair remediation unpair {Result}.",
                    unpair.Reached ? "succeeded via " + unpair.Via : "unconfirmed (" + unpair.UnreachableMessage + ")");
                // The retry passes allowSelfHeal: false, so a second authentication failure lands
                // in the non-heal branch below. That makes self-heal happen at most once per
                // TrustAsync call, which stops an unpair/re-pair loop.
                var retried = await PairOnceAsync(udid, allowSelfHeal: false, cancellationToken).ConfigureAwait(false);
                if (retried.Succeeded)
                {
                    return retried;
                }

                return new TrustOperationResult(udid, TrustOutcome.Error,
                    "a stale pairing was detected and removed, but a fresh pair could not be established -- unlock the device and tap 'Trust This Computer?' over USB, then retry.");
            }

            return new TrustOperationResult(udid, TrustOutcome.Error,
                "the device still rejects the pairing after a fresh pair attempt -- unlock the device and tap 'Trust This Computer?' over USB, then retry.");
        }
        catch (OperationCanceledException)
        {
            return new TrustOperationResult(udid, TrustOutcome.Error, "cancelled");
        }
        catch (ConnectionFailedException)
        {
            // The device isn't reachable over USB -- pairing has no Wi-Fi path, so say "connect USB".
            _log.LogWarning("trust: {Udid} not reachable over USB -- pairing requires a USB connection.", udid);
            return new TrustOperationResult(udid, TrustOutcome.Error, TrustRequiresUsbMessage);
        }
        catch (Exception ex)
        {
            _log.LogError("trust failed for {Udid}: {Error}: {Message}",
                udid, ex.GetType().Name, ex.Message);
            return new TrustOperationResult(udid, TrustOutcome.Error, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Revokes the host's trust with the device identified by <paramref name="udid"/>: sends a native
    /// lockdown <c>Unpair</c> (USB first, then Wi-Fi) and, once confirmed, flips the local store record to
    /// <see cref="TrustState.Declined"/>. Unlike <see cref="ForgetAsync"/> the local record is KEPT.
    /// A device reachable over neither transport yields <see cref="UntrustOutcome.NotConnected"/>
    /// and leaves the record untouched.
    /// </summary>
    public async Task<UntrustOperationResult> UntrustAsync(string udid, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(udid))
        {
            return new UntrustOperationResult(udid ?? string.Empty, UntrustOutcome.Error, null, "a device UDID is required");
        }

        var unpair = await TryUnpairAcrossTransportsAsync(udid, cancellationToken).ConfigureAwait(false);
        if (unpair.Reached)
        {
            // The record is flipped to Declined only after a confirmed Unpair. When neither
            // transport answers, the store is left unchanged.
            RecordTrust(udid, TrustState.Declined); // record preserved -- distinct from ForgetAsync's Remove
            return new UntrustOperationResult(udid, UntrustOutcome.Success, unpair.Via, null);
        }

        return new UntrustOperationResult(udid, UntrustOutcome.NotConnected, null, unpair.UnreachableMessage);
    }

    /// <summary>
    /// Forgets the device identified by <paramref name="udid"/> entirely: best-effort native
    /// lockdown <c>Unpair</c> (USB first, then Wi-Fi) AND an unconditional local store purge.
    /// An unconfirmed Unpair is reported in the result's detail but never blocks the purge.
    /// </summary>
    public async Task<ForgetOperationResult> ForgetAsync(string udid, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(udid))
        {
            return new ForgetOperationResult(udid ?? string.Empty, ForgetOutcome.Error, null, "a device UDID is required");
        }

        var unpair = await TryUnpairAcrossTransportsAsync(udid, cancellationToken).ConfigureAwait(false);

        // The purge runs whether or not the Unpair was reached, and Success is returned either
        // way. An unconfirmed Unpair only shows up in the detail message.
        var removed = _store.Remove(udid);
        if (unpair.Reached)
        {
            _log.LogInformation("forget: {Udid} unpaired via {Via} and local record {Cleared}.", udid, unpair.Via, removed ? "cleared" : "was already absent");
        }
        else
        {
            _log.LogWarning("forget: {Udid} unpair unconfirmed ({Reason}); local record {Cleared}.", udid, unpair.UnreachableMessage, removed ? "cleared" : "was already absent");
        }
        return new ForgetOperationResult(udid, ForgetOutcome.Success, unpair.Via,
            unpair.Reached ? null : "local record cleared, but the device-side unpair could not be confirmed -- " + unpair.UnreachableMessage);
    }

    /// <summary>
    /// Sends the Unpair over USB first and, if that fails, retries over TCP at the record's LastIp.
    /// <c>Reached</c> is true only when an attempt was confirmed.
    /// </summary>
    private async Task<UnpairResult> TryUnpairAcrossTransportsAsync(string udid, CancellationToken cancellationToken)
    {
        // USB: wrapped in a Task.Run so the blocking LockdownClient open never stalls the caller's await.
        var usbOk = await TryUnpairAsync(udid, "USB",
            () => Task.Run(() => _openUnpairUsb(udid), cancellationToken), cancellationToken).ConfigureAwait(false);
        if (usbOk)
        {
            return new UnpairResult(Reached: true, Via: "USB");
        }

        // Wi-Fi: no LastIp => nothing to try.
        var wifiIp = _store.TryGet(udid)?.LastIp;
        if (!string.IsNullOrEmpty(wifiIp))
        {
            _log.LogInformation("unpair: USB unavailable; retrying over WiFi/TCP at {Ip}...", wifiIp);
            var wifiOk = await TryUnpairAsync(udid, "WiFi " + wifiIp,
                () => _openUnpairWifi(wifiIp, udid), cancellationToken).ConfigureAwait(false);
            if (wifiOk)
            {
                return new UnpairResult(Reached: true, Via: "WiFi " + wifiIp);
            }
        }

        return new UnpairResult(Reached: false, Via: null,
            UnreachableMessage: "could not open a lockdown session over USB" +
                                (string.IsNullOrEmpty(wifiIp) ? " (no known WiFi IP to try)" : " or WiFi (" + wifiIp + ")"));
    }

    /// <summary>Outcome of the USB-then-Wi-Fi Unpair the trust paths share:
    /// <c>Reached</c> = a confirmed Unpair on at least one transport; <c>Via</c> names it for the logs.</summary>
    private readonly record struct UnpairResult(bool Reached, string? Via, string? UnreachableMessage = null);

    /// <summary>
    /// One open-and-Unpair attempt: logs, maps InvalidHostID to true, maps cancellation and swallows
    /// other exceptions to false (callers then escalate to the next transport), and disposes the session.
    /// </summary>
    private async Task<bool> TryUnpairAsync(string udid, string via,
        Func<Task<LockdownClient>> open, CancellationToken cancellationToken)
    {
        try
        {
            // A token already cancelled before any open is reported as an unconfirmed Unpair through
            // the cancellation handler below.
            cancellationToken.ThrowIfCancellationRequested();
            _log.LogInformation("untrust: opening lockdown for {Udid} over {Via} and sending Unpair...", udid, via);
            var client = await open().ConfigureAwait(false);
            // The session is disposed even when UnpairAsync throws. The exception is then
            // classified by the handlers below.
            using var disposeClient = client;
            await client.UnpairAsync().ConfigureAwait(false);
            _log.LogInformation("untrust: SUCCESS via {Via} -- {Udid} pair record removed.", via, udid);
            return true;
        }
        catch (OperationCanceledException)
        {
            _log.LogWarning("untrust: cancelled for {Udid}", udid);
            // Cancellation is reported as an unconfirmed Unpair; the Wi-Fi leg then stops at its own
            // cancellation check. A cancelled UntrustAsync therefore leaves the store unchanged and
            // a cancelled ForgetAsync reports the device side as unconfirmed.
            return false;
        }
        catch (LockdownException ex) when (ex.LockdownError == LockdownError.InvalidHostID)
        {
            // InvalidHostID means the device no longer holds a pairing for this host, which is the
            // goal of an Unpair, so it counts as success.
            _log.LogInformation("untrust: {Via} returned InvalidHostID -- device already unpaired for this host; treating as untrusted.", via);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning("untrust: {Via} attempt failed ({Error}: {Message})", via, ex.GetType().Name, ex.Message);
            // Every other failure is swallowed so the caller can try the next transport instead of
            // surfacing the exception.
            return false;
        }
    }

    /// <summary>
    /// Writes the trust flag for <paramref name="udid"/> onto the store record, creating a
    /// <see cref="DeviceRecord"/> with only <see cref="DeviceRecord.Udid"/> and the trust set when no
    /// record exists yet. Never overwrites unrelated fields of an existing record.
    /// </summary>
    private void RecordTrust(string udid, TrustState trust)
    {
        // When no record exists, a minimal one is created because SetTrust only updates a record
        // that is already there. An existing record is updated through SetTrust so that its other
        // fields are kept.
        var existing = _store.TryGet(udid);
        if (existing is null)
        {
            _store.Upsert(new DeviceRecord { Udid = udid, Trust = trust });
            return;
        }

        _store.SetTrust(udid, trust);
    }
}
