using System.Net.Sockets;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Devices;
using WeltaVio.Service.Interfaces;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Service.Components;

/// <summary>
/// Classifies transient <see cref="IOException"/> / DeviceLink transport failures, applies the
/// 10s retry backoff, and finalizes benign-vs-fatal backup outcomes.
/// </summary>
internal sealed class BackupTransientRetryStrategy
{
    private const int RetryBackoffMs = 10_000;
    private const int UsbmuxPollIntervalMs = 500;

    /// <summary>
    /// Win32 / .NET <c>SocketError</c> values we will retry.
    /// 10053 = WSAECONNABORTED (host aborted) · 10054 = WSAECONNRESET (peer reset) · 10060 = WSAETIMEDOUT.
    /// </summary>
    private static readonly int[] TransientSocketErrorCodes = new[]
    {
        (int)SocketError.ConnectionAborted,
        (int)SocketError.ConnectionReset,
        (int)SocketError.TimedOut,
    };

    /// <summary>
    /// Socket codes that indicate a <b>mid-stream transport drop</b> (the device/muxer/cable
    /// went away while a transfer was in flight).
    /// </summary>
    private static readonly int[] TransientTransportDropSocketCodes = new[]
    {
        (int)SocketError.ConnectionAborted,   // 10053
        (int)SocketError.ConnectionReset,     // 10054
        (int)SocketError.TimedOut,            // 10060
    };

    /// <summary>
    /// Socket error codes from a failed <i>connect()</i> that indicate "the device is momentarily not
    /// listening — give the muxer time to settle and try again".
    /// 10061 = WSAECONNREFUSED · 10060 = WSAETIMEDOUT · 10054 = WSAECONNRESET · 10053 = WSAECONNABORTED.
    /// </summary>
    private static readonly SocketError[] TransientConnectSocketErrors = new[]
    {
        SocketError.ConnectionRefused,   // 10061
        SocketError.TimedOut,            // 10060
        SocketError.ConnectionReset,     // 10054
        SocketError.ConnectionAborted,   // 10053
    };

    private readonly WeltaVio.Core.Infrastructure.LoggingHelper _log;
    private readonly IBackupReconnectSignal _reconnectSignal;
    private readonly IDeviceStateView _stateView;
    private readonly int _reconnectWindowSeconds;

    public BackupTransientRetryStrategy(
        IBackupReconnectSignal reconnectSignal,
        IDeviceStateView stateView,
        int reconnectWindowSeconds,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        _reconnectSignal = reconnectSignal ?? throw new ArgumentNullException(nameof(reconnectSignal));
        _stateView = stateView ?? throw new ArgumentNullException(nameof(stateView));
        _reconnectWindowSeconds = reconnectWindowSeconds;
        ArgumentNullException.ThrowIfNull(logger);
        _log = new WeltaVio.Core.Infrastructure.LoggingHelper(logger, "RetryStrategy");
    }

    /// <summary>
    /// Returns true when <paramref name="ex"/> indicates the device socket died mid-transfer
    /// (e.g. <c>SocketError.ConnectionAborted</c> 10053, <c>ConnectionReset</c> 10054, <c>TimedOut</c> 10060).
    /// The retry path covers all of these: a 10053 is just a softer "the device or muxer momentarily stalled"
    /// signal that would otherwise be misrouted to the fatal error message box.
    /// </summary>
    internal static bool IsTransientSocketError(IOException ex)
    {
        // Only the direct inner exception is inspected; a SocketException nested deeper is not
        // seen here, unlike IsTransientTransportDrop.
        if (ex.InnerException is not SocketException sockEx)
            return false;

        // Compares ErrorCode (the native Win32 value) against SocketError casts, which match on
        // Windows where the codes are the WSA values.
        return TransientSocketErrorCodes.Contains(sockEx.ErrorCode);
    }

    /// <summary>
    /// Returns true for a <b>mid-stream transport-drop</b> signal — the peer went away while
    /// a transfer was in flight (<c>Connection lost</c>, reset, or reports of an aborted transport).
    /// Matches a drop socket code or a drop message anywhere in the inner-exception chain.
    /// </summary>
    internal static bool IsTransientTransportDrop(IOException ex)
    {
        // Walk the FULL inner-exception chain: the SocketException or the drop message may sit
        // behind one or more wrapping IOExceptions.
        for (var e = (Exception?)ex; e is not null; e = e.InnerException)
        {
            // Typed code on the SocketException itself (10053 / 10054 / 10060).
            if (e is SocketException sockEx
                && TransientTransportDropSocketCodes.Contains(sockEx.ErrorCode))
                return true;

            // Message-string classification for wrapped transport-drop messages the SocketException
            // alone might not cover on every platform.
            var msg = e.Message ?? string.Empty;
            // Message matching is case-insensitive and substring-based, so any wrapper whose
            // message contains one of these phrases classifies as a drop even without a
            // SocketException.
            if (msg.Contains("unexpected EOF or 0 bytes from the transport stream", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("connection was forcibly closed", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("connection reset", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("connection was reset", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("reset by the peer", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("connection was aborted", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true for a transient <b>connect()-side failure</b> to the on-device afcd
    /// port — a refused or timed-out TCP connect carrying one of <see cref="TransientConnectSocketErrors"/>,
    /// or a transport-drop <see cref="IOException"/> anywhere in the inner-exception chain.
    /// </summary>
    internal static bool IsTransientConnectFailure(Exception ex)
    {
        // Walk the whole inner-exception chain rather than only inspecting the outermost throw — the
        // SocketException underneath a connect failure can arrive wrapped behind another exception.
        for (var e = ex; e is not null; e = e.InnerException)
        {
            // A SocketException carrying a TCP connect-refusal/timeout code
            // (ConnectionRefused 10061 · TimedOut 10060 · ConnectionReset 10054 · ConnectionAborted 10053).
            if (e is SocketException sockEx
                && TransientConnectSocketErrors.Contains(sockEx.SocketErrorCode))
                return true;

            // A transport IOException with a drop shape also counts as transient.
            if (e is IOException exIo && IsTransientTransportDrop(exIo))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Socket died mid-flight (usbmux remove): log the drop, recover the NPS semaphore, back off 10s
    /// and return a transient retry (or a cancelled result when cancellation lands during the backoff).
    /// </summary>
    public async Task<BackupResult> HandleReconnectSignalRetryAsync(
        Device device,
        string backupPath,
        DateTime startTime,
        int attempt,
        BackupAttemptState state,
        CancellationToken cancellationToken,
        Action<Device> recoverNpsSemaphore)
    {
        _log.LogWarning(device,
            "[RETRY] SocketDied ExceptionType=ReconnectSignal ErrorCode=0 Attempt={Attempt} BytesAtDeath={BytesAtDeath}",
            attempt, state.MidFlightKeepBytes + state.MidFlightStubBytes);
        _log.LogInfo(device,
            "[RETRY] UsbmuxAddEvent Udid={DeviceUdid} LatencyFromRemoveMs=0", device.Udid);
        _log.LogInfo(device,
            "[RETRY] RetryScheduled NextAttempt={NextAttempt} BackoffMs={BackoffMs}", attempt + 1, RetryBackoffMs);

        // Recovery runs before the backoff so the semaphore is released even if cancellation
        // interrupts the delay.
        recoverNpsSemaphore(device);

        try
        {
            // Cancellation during the 10s delay surfaces as OperationCanceledException and becomes
            // a cancel result rather than a retry.
            await Task.Delay(RetryBackoffMs, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _log.LogInfo(device,
                "[RETRY] BackupAttemptEnded Attempt={Attempt} Outcome=cancel TotalBytes=0", attempt);
            return new BackupResult
            {
                Success = false,
                Message = "Backup cancelled by user",
                BackupPath = backupPath,
                Duration = DateTime.UtcNow - startTime
            };
        }

        _log.LogInfo(device, "[RETRY] BackupAttemptEnded Attempt={Attempt} Outcome=retry TotalBytes=0", attempt);
        // IsTransientRetry marks this as retryable; the caller is expected to start attempt + 1
        // after this returns.
        return new BackupResult
        {
            Success = false,
            IsTransientRetry = true,
            Message = "Transient USB disconnect — recommend retry",
            BackupPath = backupPath,
            Duration = DateTime.UtcNow - startTime
        };
    }

    /// <summary>
    /// Handles the shared tail of a <see cref="Netimobiledevice.DeviceLink.DeviceLinkException"/>-style
    /// backup failure: cancellation exit, then benign-vs-fatal classification via the
    /// <paramref name="waitForSuccessIndicator"/> callback. The caller keeps ownership of NPS recovery
    /// and exception logging through the callback seam.
    /// </summary>
    public async Task<BackupResult> HandleDeviceLinkExceptionAsync(
        Netimobiledevice.DeviceLink.DeviceLinkException ex,
        Device device,
        string backupPath,
        DateTime startTime,
        int attempt,
        CancellationTokenSource backupRunCts,
        CancellationToken cancellationToken,
        Func<Task>? onBackupFinalizing,
        Func<Device, Task<bool>> waitForSuccessIndicator,
        Action<Device> recoverNpsSemaphore,
        Action<Exception, Device, string> logException,
        BackupAttemptState? state = null)
    {
        // Active-cancellation exits before benign-vs-fatal classification.
        if (cancellationToken.IsCancellationRequested || backupRunCts.IsCancellationRequested)
        {
            var cancelledBackupMessage = "Backup cancelled by user";
            _log.LogWarning(device, "Backup ended via device link error during cancellation: {Message}",
                cancelledBackupMessage);
            recoverNpsSemaphore(device);
            _log.LogInfo(device,
                "[RETRY] BackupAttemptEnded Attempt={Attempt} Outcome=cancel TotalBytes=0", attempt);
            return new BackupResult
            {
                Success = false,
                Message = cancelledBackupMessage,
                BackupPath = backupPath,
                Duration = DateTime.UtcNow - startTime
            };
        }

        // Benign vs fatal: the only question is whether the backup FINISHED.
        //   · Finished         -> benign  -> Success=true
        //   · Did not finish   -> fatal
        var succeeded = await waitForSuccessIndicator(device).ConfigureAwait(false);

        if (succeeded)
        {
            var duration = DateTime.UtcNow - startTime;
            _log.LogInfo(device, "Backup completed successfully (device reported benign protocol error after finishing) in {Duration}", duration);
            // Finalization runs before the NPS semaphore is recovered, so finalizing work still
            // holds it.
            if (onBackupFinalizing is not null)
                await onBackupFinalizing().ConfigureAwait(false);
            recoverNpsSemaphore(device);
            _log.LogInfo(device,
                "[RETRY] BackupAttemptEnded Attempt={Attempt} Outcome=success TotalBytes=0", attempt);
            // With an attempt state supplied, the success result carries its transfer counters.
            var benignResult = new BackupResult
            {
                Success = true,
                Message = "Backup completed successfully",
                BackupPath = backupPath,
                Duration = duration
            };
            // Without attempt state, the success result carries no transfer counters.
            return state is null ? benignResult : BackupAttempt.BackupOutcomeAssembler.ApplyTransferCounters(benignResult, state);
        }

        logException(ex, device, "Backup failed with device link error and Status.plist does not indicate success (or is stale from a prior session)");
        recoverNpsSemaphore(device);
        _log.LogInfo(device,
            "[RETRY] BackupAttemptEnded Attempt={Attempt} Outcome=fatal TotalBytes=0", attempt);
        return new BackupResult
        {
            Success = false,
            Message = $"Backup failed: {ex.Message}",
            BackupPath = backupPath,
            Duration = DateTime.UtcNow - startTime
        };
    }

    /// <summary>
    /// Polls usbmux every 500ms up to <paramref name="windowSeconds"/> for a Wi-Fi-reachable snapshot
    /// with a non-empty IP. Returns the elapsed milliseconds on success; throws
    /// <see cref="WiFiDeviceNotReachableException"/> when the window elapses,
    /// or <see cref="OperationCanceledException"/> if cancellation lands first.
    /// </summary>
    public async Task<long> WaitForWifiReachableAsync(
        string udid,
        int windowSeconds,
        CancellationToken cancellationToken)
    {
        // An already-reachable device returns 0 ms without any delay.
        if (TryGetReachableWifiSnapshot(udid))
            return 0;

        var timer = System.Diagnostics.Stopwatch.StartNew();
        var deadline = TimeSpan.FromSeconds(windowSeconds);

        // The deadline is checked before each 500 ms sleep, so the last poll may land up to one
        // interval past windowSeconds; with windowSeconds <= 0 the loop never runs and the
        // exception is thrown at once.
        while (timer.Elapsed < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(UsbmuxPollIntervalMs, cancellationToken).ConfigureAwait(false);

            if (TryGetReachableWifiSnapshot(udid))
            {
                timer.Stop();
                return timer.ElapsedMilliseconds;
            }
        }

        timer.Stop();
        throw new WiFiDeviceNotReachableException(udid,
            $"Device {udid} did not become Wi-Fi-reachable within {windowSeconds}s after the transport drop.");
    }

    private bool TryGetReachableWifiSnapshot(string udid)
    {
        var snapshot = _stateView.TryGetDevice(udid);
        // Reachable requires a known snapshot, IsReachableNow, and a non-blank IP; any one missing
        // counts as not yet reachable.
        return snapshot is not null
               && snapshot.IsReachableNow
               && !string.IsNullOrWhiteSpace(snapshot.Ip);
    }
}
