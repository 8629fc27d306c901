/*
 * Opens a lockdown connection to a device for a backup, picks the transport from the device's
 * current state snapshot, and returns a client with a timeout policy already applied.
 * OpenForBackupAsync rejects devices that are not reachable. It also rejects Wi-Fi-only devices
 * when network backup is off. Otherwise it opens over USB, the usbmux network relay or a retried
 * TCP connect, using three injected factory delegates. After the open it sets the timeout policy
 * and records Trusted when the pair record was validated; if either step throws, it disposes the
 * client. CanStartBackup and IsBackupEncryptionEnabled are separate checks on a connection that is
 * already open.
 */
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Transport;
using Microsoft.Extensions.Logging;
using Netimobiledevice;
using Netimobiledevice.DeviceLink;
using Netimobiledevice.Lockdown;
using WeltaVio.Service.Components;
using WeltaVio.Service.Devices;
using System.Diagnostics;

namespace WeltaVio.Service.Backup;

/// <inheritdoc cref="IBackupConnectionOpener"/>
public sealed class BackupConnectionOpener : ComponentBase, IBackupConnectionOpener
{
    /// <summary>
    /// Upper bound, in milliseconds, on the Wi-Fi/TCP lockdown connect.
    /// </summary>
    private const int WifiConnectTimeoutMs = 10000;

    /// <summary>
    /// Source of the live per-device snapshot (transports, cached IP, names) that decides the
    /// transport on each open.
    /// </summary>
    private readonly IDeviceStateView _stateView;
    /// <summary>
    /// Persisted per-device record: read for the Wi-Fi transport preference and stored trust,
    /// written when a pair record validates.
    /// </summary>
    private readonly IDeviceRecordStore _recordStore;
    private readonly BackupConfiguration _backupConfig;
    /// <summary>
    /// Read once at construction, so a later change to the setting does not affect an existing
    /// instance.
    /// </summary>
    private readonly bool _networkBackupEnabled;
    private readonly bool _enableDiagnosticLogging;
    /// <summary>
    /// USB factory; the production one passes a timeout taken from the configured passcode timeout
    /// and uses modern pairing.
    /// </summary>
    private readonly System.Func<string, LockdownClient> _openUsbmux;
    /// <summary>
    /// TCP factory taking hostname, udid, connect timeout in milliseconds and a token; called in a
    /// retry loop by OpenWifiAsync.
    /// </summary>
    private readonly System.Func<string, string, int, System.Threading.CancellationToken, System.Threading.Tasks.Task<LockdownClient>> _openTcp;
    /// <summary>
    /// Relay factory; the production one connects through usbmuxd with the Network connection type
    /// and passes the udid as the pair record argument.
    /// </summary>
    private readonly System.Func<string, LockdownClient> _openUsbmuxRelay;

    /// <summary>Production constructor — wires the static <see cref="MobileDevice"/> factory calls.</summary>
    public BackupConnectionOpener(
        IDeviceStateView stateView,
        IDeviceRecordStore recordStore,
        ServiceConfiguration config,
        ILogger<BackupConnectionOpener> logger)
        : this(
            stateView,
            recordStore,
            config,
            logger,
            udid => MobileDevice.CreateUsingUsbmux(
                udid,
                pairRecord: "",
                label: "Netimobiledevice",
                modernPairing: true,
                usbmuxdConnectionType: null,
                timeout: (float)config.Backup.PasscodeTimeout.TotalSeconds,
                hostId: "",
                options: null,
                systemBuid: "",
                port: 62078,
                identifier: "",
                loggingInterface: logger),
            async (hostname, udid, timeoutMs, ct) =>
            {
                // The token is not passed to the TCP connect call itself, so this check is the
                // lambda's only cancellation point before the connect.
                ct.ThrowIfCancellationRequested();
                return await MobileDevice.CreateUsingTcpAsync(
                    hostname,
                    udid,
                    label: "Netimobiledevice",
                    modernPairing: false,
                    timeout: null,
                    pairRecord: "",
                    options: null,
                    systemBuid: "",
                    port: 62078,
                    connectTimeoutMilliseconds: timeoutMs,
                    loggerFactory: logger).ConfigureAwait(false);
            },
            udid => MobileDevice.CreateUsingUsbmux(
                udid,
                pairRecord: udid,
                label: "Netimobiledevice",
                modernPairing: false,
                usbmuxdConnectionType: Netimobiledevice.Usbmuxd.UsbmuxdConnectionType.Network,
                loggingInterface: logger))
    {
    }

    /// <summary>
    /// Internal constructor — accepts factory delegates so unit tests can verify the
    /// USB/Wi-Fi dispatch without bringing up a real daemon.
    /// </summary>
    internal BackupConnectionOpener(
        IDeviceStateView stateView,
        IDeviceRecordStore recordStore,
        ServiceConfiguration config,
        ILogger<BackupConnectionOpener> logger,
        System.Func<string, LockdownClient> openUsbmux,
        System.Func<string, string, int, System.Threading.CancellationToken, System.Threading.Tasks.Task<LockdownClient>> openTcp,
        System.Func<string, LockdownClient> openUsbmuxRelay)
        : base(logger, "Backup Connection")
    {
        _stateView = stateView ?? throw new System.ArgumentNullException(nameof(stateView));
        _recordStore = recordStore ?? throw new System.ArgumentNullException(nameof(recordStore));
        // The null check on config must come before the next two lines, which dereference config
        // directly.
        _backupConfig = (config ?? throw new System.ArgumentNullException(nameof(config))).Backup;
        _networkBackupEnabled = config.Experimental.NetworkBackupEnabled;
        _enableDiagnosticLogging = config.EnableDiagnosticLogging;
        _openUsbmux = openUsbmux ?? throw new System.ArgumentNullException(nameof(openUsbmux));
        _openTcp = openTcp ?? throw new System.ArgumentNullException(nameof(openTcp));
        _openUsbmuxRelay = openUsbmuxRelay ?? throw new System.ArgumentNullException(nameof(openUsbmuxRelay));
    }

    /// <inheritdoc />
    public async System.Threading.Tasks.Task<LockdownClient> OpenForBackupAsync(string udid, System.Threading.CancellationToken cancellationToken)
    {
        // Rejects only null; an empty or unknown udid falls through and fails on the snapshot
        // lookup instead.
        System.ArgumentNullException.ThrowIfNull(udid, nameof(udid));

        var snapshot = _stateView.TryGetDevice(udid);
        // A missing snapshot and a snapshot with no transports both produce the same not-reachable
        // exception, before any connect is tried.
        if (snapshot is null || snapshot.Transports.Count == 0)
        {
            throw new WiFiDeviceNotReachableException(udid,
                $"Device {udid} is not reachable on any transport; cannot open a lockdown connection.");
        }

        // USB wins whenever present: a device seen on both USB and Wi-Fi is always opened over
        // USB.
        bool usbPresent = snapshot.Transports.Contains(DeviceTransport.Usb);
        // Network (Wi-Fi) backup is experimental and OFF by default. It is refused only for
        // a device without a USB transport; a device present on USB connects over USB
        // regardless of the flag.
        if (!usbPresent && !_networkBackupEnabled)
        {
            throw new NetworkBackupDisabledException(udid,
                $"Network (Wi-Fi) backup for device {udid} is refused: the experimental network-backup " +
                $"feature is disabled. Enable it under Settings -> Experimental Features to back up over Wi-Fi.");
        }

        // Left unassigned if a factory throws; in that case nothing was opened, so the finally
        // block below is never reached.
        LockdownClient client;
        if (usbPresent)
        {
            client = OpenUsb(udid);
        }
        else
        {
            // Wi-Fi-only device. Open the usbmux Network relay when the device record prefers
            // it; otherwise use the ordinary lockdown-over-TCP connect.
            var prefersRelay = _recordStore.TryGet(udid)?.WifiBackupTransport == WifiBackupTransport.UsbmuxRelay;
            // A missing record yields null, which does not equal UsbmuxRelay, so devices without a
            // record use the TCP path.
            if (prefersRelay)
            {
                client = OpenWifiRelay(udid);
            }
            else
            {
                // The snapshot is passed on for its cached IP address and the device names used in
                // log context.
                client = await OpenWifiAsync(udid, snapshot, cancellationToken).ConfigureAwait(false);
            }
        }

        // Stays false until the client is returned, so the finally block disposes the client if
        // setting the policy, logging or SetTrust throws.
        var opened = false;
        try
        {
            // Apply a timeout profile sized to the actual transport: the configured USB
            // bounds over USB, the loose profile over Wi-Fi.
            TransportTimeoutPolicy policy = usbPresent
                ? TransportTimeoutPolicy.ForUsb(
                    _backupConfig.SslHandshakeWatchdogSec,
                    _backupConfig.UsbInterMessageSilenceBoundSec,
                    _backupConfig.UsbPreparingStallThresholdSec,
                    _backupConfig.UsbVersionExchangeBoundSec,
                    _backupConfig.UsbPreparingHardCapSec,
                    _backupConfig.UsbWriteBoundSec,
                    _backupConfig.UsbInTransferHardCapSec)
                : TransportTimeoutPolicy.WiFiLoose;
            // The policy is set on the client before it is handed out, so every later exchange on
            // this session runs under the transport-matched bounds.
            client.TimeoutPolicy = policy;
            // The policy applied to this session, once per backup.
            LogInfo(
                "[BACKUP] Transport policy for {DeviceUdid} ({Transport}): " +
                "sslWatchdog={SslWatchdogSec}s interMsg={InterMsgSec}s preparing={PreparingSec}s " +
                "preparingHardCap={PreparingHardCapSec}s inTransferHardCap={InTransferHardCapSec}s " +
                "versionExchange={VersionExchangeSec}s writeBound={WriteBoundSec}s " +
                "readTimeout={ReadTimeoutMs}ms keepAlive={KeepAliveTimeSec}s/{KeepAliveIntervalSec}s×{KeepAliveRetryCount}=budget{KeepAliveBudgetSec}s",
                udid, usbPresent ? "USB" : "WiFi",
                policy.SslHandshakeWatchdogSec, policy.InterMessageSilenceBoundSec,
                policy.PreparingSilenceBoundSec, policy.PreparingHardCapSec, policy.InTransferHardCapSec,
                policy.VersionExchangeBoundSec, policy.WriteBoundSec, policy.ReadTimeoutMs,
                policy.KeepAliveTimeSec, policy.KeepAliveIntervalSec, policy.KeepAliveRetryCount, policy.KeepAliveBudgetSec);

            // A validated pair record is persisted as Trusted.
            if (client.PairRecordValidated)
            {
                // This persisted Trusted state is what CanStartBackup falls back to when a later
                // handshake does not validate.
                _recordStore.SetTrust(udid, WeltaVio.Devices.Contracts.Transport.TrustState.Trusted);
            }

            opened = true;
            return client;
        }
        finally
        {
            // On success ownership passes to the caller, who must dispose the returned client.
            if (!opened)
            {
                try
                {
                    // Dispose errors are logged and swallowed so the exception that caused the
                    // failed open is the one that propagates.
                    client.Dispose();
                }
                catch (System.Exception disposeEx)
                {
                    LogWarning(
                        "Failed to dispose lockdown client for {DeviceUdid} after a failed open (best-effort): {Error}",
                        udid, disposeEx.Message);
                }
            }
        }
    }

    /// <inheritdoc />
    public bool CanStartBackup(string udid, LockdownClient lockdown)
    {
        // Only lockdown is null-checked; udid is used only for the record lookup and the log.
        System.ArgumentNullException.ThrowIfNull(lockdown, nameof(lockdown));

        // A pair record validated on this connection is enough; the store is not consulted.
        if (lockdown.PairRecordValidated)
        {
            return true;
        }

        // A persisted Trusted state means the pair record was validated on an earlier
        // connection; honour it so a failed fresh handshake doesn't block the backup.
        var storedRecord = _recordStore.TryGet(udid);
        // Without a stored record, or with any trust state other than Trusted, the backup is
        // refused.
        if (storedRecord is not null &&
            storedRecord.Trust == WeltaVio.Devices.Contracts.Transport.TrustState.Trusted)
        {
            LogInfo(
                "Proceeding with backup for {DeviceUdid}: pair record validated earlier (persisted Trusted) " +
                "despite IsPaired={IsPaired} (ANTI-07)",
                udid, lockdown.IsPaired);
            return true;
        }

        return false;
    }

    /// <inheritdoc />
    public bool IsBackupEncryptionEnabled(string udid, LockdownServiceProvider lockdown)
    {
        // Null lockdown throws before the try, so it is not absorbed by the fail-open catch below.
        System.ArgumentNullException.ThrowIfNull(lockdown, nameof(lockdown));

        // WillEncrypt lives under the com.apple.mobile.backup lockdown domain; read it
        // directly from the provider we already opened.
        try
        {
            // Reads the whole backup domain, then looks up one key; a domain value that is not a
            // dictionary becomes null here.
            var value = lockdown
                .GetValue("com.apple.mobile.backup", null)
                ?.AsDictionaryNode();
            // Property may be absent or not a boolean → default to unencrypted.
            if (value is not null &&
                value.TryGetValue("WillEncrypt", out var willEncrypt) &&
                willEncrypt is Netimobiledevice.Plist.BooleanNode willEncryptNode)
            {
                // A WillEncrypt value of the wrong node type, such as an integer, is ignored and
                // treated as unencrypted.
                return willEncryptNode.Value;
            }

            return false;
        }
        catch (System.Exception ex)
        {
            // A failed read is deliberately fail-open: it would otherwise block every backup
            // on any lockdown hiccup.
            LogWarning(
                "Could not read backup-encryption state for {DeviceUdid}; proceeding unencrypted: {Error}",
                udid, ex.Message);
            // Any read failure reports unencrypted and logs only the exception message.
            return false;
        }
    }

    private LockdownClient OpenUsb(string udid)
    {
        LogInfo("Opening USB lockdown connection for backup of {DeviceUdid}", udid);
        // Not retried; any exception from the USB factory propagates straight to
        // OpenForBackupAsync's caller.
        return _openUsbmux(udid);
    }

    private LockdownClient OpenWifiRelay(string udid)
    {
        LogInfo("Opening Wi-Fi usbmux Network-relay lockdown connection for backup of {DeviceUdid} (#2070)", udid);
        // Also not retried, unlike the TCP path.
        return _openUsbmuxRelay(udid);
    }

    private async System.Threading.Tasks.Task<LockdownClient> OpenWifiAsync(
        string udid,
        WeltaVio.Devices.Contracts.Models.DeviceStateSnapshot snapshot,
        System.Threading.CancellationToken cancellationToken)
    {
        var hostname = snapshot.Ip;
        // A null, empty or whitespace-only cached address fails at once without any connect
        // attempt.
        if (string.IsNullOrWhiteSpace(hostname))
        {
            throw new WiFiDeviceNotReachableException(udid,
                $"Device {udid} is Wi-Fi-only but has no cached network address to connect to.");
        }

        // Built only as log context for the per-attempt diagnostic and retry messages; missing
        // names become empty strings.
        var device = new WeltaVio.Devices.Contracts.Models.Device
        {
            Udid = udid,
            DeviceName = snapshot.DeviceName ?? string.Empty,
            DeviceModel = snapshot.DeviceModel ?? string.Empty,
            ProductVersion = snapshot.ProductVersion ?? string.Empty
        };

        LogInfo("Opening Wi-Fi/TCP lockdown connection for backup of {DeviceUdid} at {Host}", udid, hostname);

        // Counts retries, not attempts: a configured 3 allows 4 connects in total, 15 is capped at
        // 10 retries (11 connects), and a negative value gives a single attempt.
        int maxRetries = System.Math.Clamp(_backupConfig.WiFiTransientDropRetryCount, 0, 10);
        // The same backoff is waited before every retry; it does not grow between attempts.
        var backoff = _backupConfig.WiFiTransientDropBackoff;
        int attempt = 0;

        while (true)
        {
            // Checked again at the start of each attempt, so cancellation during or after a
            // backoff stops the loop before another connect.
            cancellationToken.ThrowIfCancellationRequested();
            // Started fresh for each attempt, so the logged elapsed time covers only the current
            // attempt.
            var stopwatch = _enableDiagnosticLogging ? Stopwatch.StartNew() : null;

            try
            {
                // Each attempt is bounded by the fixed 10 second connect limit, separately from
                // the retry count.
                var lockdown = await _openTcp(hostname, udid, WifiConnectTimeoutMs, cancellationToken).ConfigureAwait(false);

                // DIAG: elapsed time for lockdown connection
                if (stopwatch != null)
                {
                    LogInfo(device, "[DIAG] Wi-Fi lockdown open succeeded in {ElapsedMs}ms (attempt {Attempt})",
                        stopwatch.ElapsedMilliseconds, attempt + 1);
                }

                return lockdown;
            }
            catch (System.OperationCanceledException)
            {
                // This clause comes first, so a cancellation is never retried and never wrapped as
                // a not-reachable failure.
                throw;
            }
            catch (System.Exception ex) when (attempt < maxRetries && Components.BackupTransientRetryStrategy.IsTransientConnectFailure(ex))
            {
                // Transient Wi-Fi hiccup — back off briefly and retry the connect instead of
                // failing the whole backup.
                LogWarning(device,
                    "[RETRY] Transient Wi-Fi connect failure to {Host} (\"{Reason}\"); retry {Retry}/{Max} after {BackoffMs}ms",
                    hostname, ex.Message, attempt + 1, maxRetries, (int)backoff.TotalMilliseconds);
                // A cancellation during this delay propagates out of the catch block directly, not
                // through the sibling catch clauses.
                await System.Threading.Tasks.Task.Delay(backoff, cancellationToken).ConfigureAwait(false);
                // Once attempt reaches maxRetries, the filter above stops matching and the next
                // failure falls through to the wrapping clause.
                attempt++;
            }
            catch (System.Exception ex)
            {
                // DIAG: elapsed time for lockdown connection failure
                if (stopwatch != null)
                {
                    LogInfo(device, "[DIAG] Wi-Fi lockdown open failed after {ElapsedMs}ms (attempt {Attempt}): {Reason}",
                        stopwatch.ElapsedMilliseconds, attempt + 1, ex.Message);
                }

                // Both non-transient failures and a transient failure after the last retry end
                // here, with the original exception kept as the inner exception.
                throw new WiFiDeviceNotReachableException(udid,
                    $"Failed to open a Wi-Fi/TCP lockdown connection to device {udid} at {hostname}.", ex);
            }
        }
    }

}
