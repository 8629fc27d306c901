using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Netimobiledevice;
using Netimobiledevice.DeviceLink;
using Netimobiledevice.Lockdown;
using Netimobiledevice.Usbmuxd;
using WeltaVio.Core.Interfaces.Devices;

namespace WeltaVio.Devices.HostInterop.DeviceState;

/// <summary>
/// Runs ONE classic device backup through a specific transport and records WHERE it stopped — the
/// building block of the transport experiment.
/// </summary>
/// <remarks>
/// <para>
/// The backup is driven only up to a threshold: reaching the passcode prompt, or the first real
/// file transfer. Once the first real transfer starts, the run is cancelled rather than completed.
/// </para>
/// <para>
/// One result — <see cref="BackupProbeOutcome.RealTransferStarted"/> — answers both whether the
/// transport carried the backup and whether the threshold after the prompt was reached.
/// </para>
/// </remarks>
internal sealed class BackupProbe : IBackupProbe
{
    /// <summary>Netimobiledevice 6.x <c>MobileBackup2Service</c> logger category.</summary>
    private const string Mobilebackup2LogCategory = "Netimobiledevice.Backup.Mobilebackup2Service";

    /// <summary>Connect timeout for the WiFi lockdown socket.</summary>
    private const int WifiConnectTimeoutMs = 3000;

    private readonly IDeviceRecordStore _store;
    private readonly ILogger<BackupProbe> _log;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IMb2BackupRunner _runner;
    private readonly Func<string, BackupProbeTransport, Task<IBackupProbeConnection>> _open;

    /// <summary>
    /// Retries past an intermittent <c>empty-reply FIN</c> — see <see cref="BackupProbeOutcome.VersionExchangeFin"/>.
    /// Bounded so a genuinely final condition is reported rather than hammered.
    /// </summary>
    private const int EmptyReplyFinRetryCount = 4;

    /// <summary>
    /// Three seconds between attempts; with four retries, a steady FIN adds about 12 seconds of
    /// waiting before it is reported.
    /// </summary>
    private static readonly TimeSpan EmptyReplyFinBackoff = TimeSpan.FromSeconds(3);

    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <param name="store">Resolves <see cref="BackupProbeTransport.Wifi"/>'s cached IP.</param>
    /// <param name="log">Logger.</param>
    /// <param name="loggerFactory">Factory for the netimobiledevice debug tap.</param>
    public BackupProbe(IDeviceRecordStore store, ILogger<BackupProbe> log, ILoggerFactory loggerFactory)
        : this(store, log, loggerFactory, new Mb2BackupRunner(), null) { }

    /// <summary>
    /// Test seam. <paramref name="open"/> opens the transport’s lockdown client (the WiFi/USB
    /// choice lives there, close to the store and the netimobiledevice surface);
    /// <paramref name="runner"/> drives the v3 lease and is the part the tests fake directly.
    /// </summary>
    internal BackupProbe(
        IDeviceRecordStore store,
        ILogger<BackupProbe> log,
        ILoggerFactory loggerFactory,
        IMb2BackupRunner runner,
        Func<string, BackupProbeTransport, Task<IBackupProbeConnection>>? open,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _open = open ?? OpenLockdownAsync;
        _delay = delay ?? Task.Delay;
    }

    /// <inheritdoc />
    public async Task<BackupProbeResult> RunBackupToThresholdAsync(
        string udid, BackupProbeTransport transport, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();
        // Returns a result instead of throwing, so an empty UDID shows up as a connection failure
        // in the outcome.
        if (string.IsNullOrWhiteSpace(udid))
        {
            return new BackupProbeResult(udid ?? string.Empty, transport,
                BackupProbeOutcome.ConnectionFailed, "a device UDID is required", sw.Elapsed);
        }

        // Checks for a cached IP before any connection attempt, so a missing address is reported
        // without touching the network.
        if (transport == BackupProbeTransport.Wifi
            && string.IsNullOrEmpty(_store.TryGet(udid)?.LastIp))
        {
            // Not a device answer — "no cached address" keeps WiFi-over-IP distinctly unmeasured.
            return new BackupProbeResult(udid, transport, BackupProbeOutcome.ConnectionFailed,
                "no cached WiFi IP -- connect/identify over WiFi first so an IP is known",
                sw.Elapsed);
        }

        // The same stopwatch goes to every attempt, so the elapsed time covers all retries and
        // backoff delays.
        var result = await RunSingleAttemptAsync(udid, transport, sw, cancellationToken).ConfigureAwait(false);

        // Intermittent `empty-reply FIN` retry: only a FIN at version-exchange is
        // retried; any other failure is reported as it is.
        for (var retry = 1;
             retry <= EmptyReplyFinRetryCount
             && result.Outcome == BackupProbeOutcome.VersionExchangeFin
             && !cancellationToken.IsCancellationRequested;
             retry++)
        {
            _log.LogWarning(
                "backup-probe: {Udid} version-exchange FIN over {Transport} -- retry {Retry}/{Max} after {BackoffMs}ms (intermittent FIN; #2057 parity)",
                udid,
                transport,
                retry,
                EmptyReplyFinRetryCount,
                (int)EmptyReplyFinBackoff.TotalMilliseconds);

            // Cancellation during the backoff ends the loop and returns the last FIN result
            // instead of throwing.
            try
            {
                await _delay(EmptyReplyFinBackoff, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            result = await RunSingleAttemptAsync(udid, transport, sw, cancellationToken).ConfigureAwait(false);
        }

        return result;
    }

    private async Task<BackupProbeResult> RunSingleAttemptAsync(
        string udid, BackupProbeTransport transport, Stopwatch sw, CancellationToken cancellationToken)
    {
        // Internal CTS so reaching the threshold CANCELS the backup rather than letting it run
        // on -- the probe is about WHERE the transports diverge, not about completing a backup.
        using var thresholdCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Faulted is the starting value; it only matters when a threshold callback never runs.
        var bestOutcome = BackupProbeOutcome.Faulted;
        var reachedThreshold = false;

        // netimobiledevice's MobileBackup2Service logs its trace at DEBUG on its own logger category.
        var mb2Logger = _loggerFactory.CreateLogger(Mobilebackup2LogCategory);

        try
        {
            using var connection = await _open(udid, transport).ConfigureAwait(false);

            // The backup folder is keyed by the sanitized UDID, so repeated runs for one device
            // reuse the same folder.
            var backupDir = Path.Combine(Shared.Environment.EnvironmentalTruth.TempRootFor("probe-backup"), Sanitize(udid));
            Directory.CreateDirectory(backupDir);

            await _runner.RunToThresholdAsync(
                connection.Lockdown,
                backupDir,
                mb2Logger,
                onPasscodePromptReached: () =>
                {
                    reachedThreshold = true;
                    // A passcode prompt must not downgrade an outcome that already reached a real
                    // transfer.
                    if (bestOutcome != BackupProbeOutcome.RealTransferStarted)
                    {
                        bestOutcome = BackupProbeOutcome.ReachedPasscodePrompt;
                    }
                    _log.LogInformation("backup-probe: {Udid} reached the passcode prompt (version-exchange OK).", udid);
                },
                onRealTransferStarted: () =>
                {
                    reachedThreshold = true;
                    bestOutcome = BackupProbeOutcome.RealTransferStarted;
                    _log.LogInformation("backup-probe: {Udid} first real file transfer -- passcode entered; stopping at threshold.", udid);
                    // Cancelling the linked source stops the runner; this is what raises the
                    // filtered OperationCanceledException below.
                    thresholdCts.Cancel();
                },
                cancellationToken: thresholdCts.Token).ConfigureAwait(false);

            return new BackupProbeResult(
                udid,
                transport,
                reachedThreshold ? bestOutcome : BackupProbeOutcome.UnexpectedResult,
                reachedThreshold ? null : "backup returned without reaching the passcode/transfer threshold",
                sw.Elapsed);
        }
        catch (OperationCanceledException) when (reachedThreshold && !cancellationToken.IsCancellationRequested)
        {
            // Our own post-threshold cancel -- the reach-the-threshold outcome is the answer.
            return new BackupProbeResult(udid, transport, bestOutcome, null, sw.Elapsed);
        }
        catch (OperationCanceledException)
        {
            // Reached when the caller's token was cancelled; a threshold that was already reached
            // is still reported, with a note.
            return reachedThreshold
                ? new BackupProbeResult(udid, transport, bestOutcome, "cancelled after reaching the threshold", sw.Elapsed)
                : new BackupProbeResult(udid, transport, BackupProbeOutcome.Faulted, "cancelled before the threshold", sw.Elapsed);
        }
        catch (DeviceLinkException dlex) when (IsEmptyReplyFin(dlex))
        {
            // empty-reply FIN at version-exchange -- see RunBackupToThresholdAsync for the retry.
            _log.LogWarning("backup-probe: {Udid} version-exchange FIN over {Transport} -- {Message}",
                udid, transport, dlex.Message);
            // VersionExchangeFin is the only outcome the caller's retry loop acts on.
            return new BackupProbeResult(udid, transport, BackupProbeOutcome.VersionExchangeFin,
                $"empty-reply FIN at version-exchange: {dlex.Message}", sw.Elapsed);
        }
        catch (ConnectionFailedException cfex)
        {
            _log.LogWarning("backup-probe: {Udid} could not open lockdown over {Transport} -- {Message}",
                udid, transport, cfex.Message);
            return new BackupProbeResult(udid, transport, BackupProbeOutcome.ConnectionFailed,
                $"could not open lockdown over {transport}: {cfex.GetType().Name}", sw.Elapsed);
        }
        catch (Exception ex)
        {
            _log.LogError("backup-probe failed for {Udid} over {Transport}: {Error}: {Message}",
                udid, transport, ex.GetType().Name, ex.Message);
            return new BackupProbeResult(udid, transport, BackupProbeOutcome.Faulted,
                $"{ex.GetType().Name}: {ex.Message}", sw.Elapsed);
        }
    }

    /// <summary>
    /// Recognizes the <c>empty-reply FIN</c> signature of a device closing at the DeviceLink version exchange.
    /// </summary>
    private static bool IsEmptyReplyFin(DeviceLinkException ex)
    {
        var message = ex.Message ?? string.Empty;
        // Matching the message text is case-insensitive; if the library's wording changes, this
        // check stops matching.
        return message.Contains("size < 3", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Didn't receive DLMessageVersionExchange", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Opens ONE lockdown client over the requested transport. The client owns its underlying
    /// connection — WiFi: a TCP lockdown socket on the cached IP; Relay: usbmuxd's network
    /// connection to the device; otherwise: usbmuxd's default connection.
    /// </summary>
    private async Task<IBackupProbeConnection> OpenLockdownAsync(string udid, BackupProbeTransport transport)
    {
        var mb2Logger = _loggerFactory.CreateLogger(Mobilebackup2LogCategory);
        LockdownClient client;

        switch (transport)
        {
            case BackupProbeTransport.Wifi:
            {
                var ip = _store.TryGet(udid)?.LastIp;
                if (ip is null)
                {
                    // Thrown so the ConnectionFailed handler reports it the same way as a failed
                    // socket open.
                    throw new ConnectionFailedException();
                }

                // The device's lockdown TCP port is 62078; the connect timeout is three seconds.
                client = await MobileDevice.CreateUsingTcpAsync(
                    ip,
                    udid,
                    "Netimobiledevice",
                    false,
                    port: 62078,
                    timeout: WifiConnectTimeoutMs,
                    logger: mb2Logger).ConfigureAwait(false);
                break;
            }

            case BackupProbeTransport.Relay:
                // Network type makes usbmuxd pick the device's network link instead of the cable.
                client = MobileDevice.CreateUsingUsbmux(
                    udid,
                    udid,
                    "Netimobiledevice",
                    false,
                    UsbmuxdConnectionType.Network,
                    logger: mb2Logger);
                break;

            default:
                client = MobileDevice.CreateUsingUsbmux(
                    udid,
                    "",
                    "Netimobiledevice",
                    false,
                    logger: mb2Logger);
                break;
        }

        return new LockdownClientConnection(client);
    }

    private static string Sanitize(string udid)
    {
        // Output is capped at 64 characters; for example, a 100-character UDID keeps only its
        // first 64.
        Span<char> buffer = stackalloc char[Math.Min(udid.Length, 64)];
        for (var i = 0; i < buffer.Length; i++)
        {
            var ch = udid[i];
            // Anything other than letters, digits and '-' becomes '_' so the UDID can be used as a
            // folder name.
            buffer[i] = char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_';
        }

        return new string(buffer);
    }
}
