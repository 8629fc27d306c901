using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// Helpers for resuming a backup after a USB transient-transport drop:
/// USB presence checks, bounded responsiveness re-probing, usbmuxd re-add
/// polling and the terminal result for an unrecovered drop.
/// </summary>
internal sealed partial class UsbTransportResumeHandler : ComponentBase, IUsbTransportResumeHandler
{
    /// <summary>
    /// A 3 s pause between transient USB resume attempts.
    /// </summary>
    private static readonly TimeSpan UsbTransientResumeBackoff = TimeSpan.FromSeconds(3);

    // Once usbmuxd reports the device gone, re-probe on this short fixed
    // cadence up to the caller's window; on re-add the caller can resume
    // immediately. 0.5 s reacts to the re-enumeration edge without
    // busy-spinning.
    private const int UsbmuxReaddPollIntervalMs = 500;

    // Probe timeout for the usbmuxd presence check. Tight enough that a
    // wedged usbmuxd cannot stall the caller for long.
    private static readonly TimeSpan UsbmuxPresenceProbeTimeout = TimeSpan.FromMilliseconds(2500);

    private readonly LoggingHelper _log;
    private readonly ServiceConfiguration _config;
    private readonly IBackupReconnectSignal _reconnectSignal;
    private readonly INpsSemaphoreGuard _npsSemaphoreGuard;

    /// <summary>
    /// Read view for mux presence. USB presence comes from the device
    /// state snapshot's <c>Transports</c>, not a fresh usbmuxd probe.
    /// </summary>
    private readonly IDeviceStateView _stateView;
    private readonly IDeviceResponsivenessProbe _responsivenessProbe;

    private readonly ITransientTransportResumePolicy _policy;
    private readonly IBackupWatchdogCoordinator _watchdogCoordinator;

    /// <summary>
    /// Every dependency except the logger is checked for null and throws if missing; the logger
    /// goes to the base class and LoggingHelper without a check.
    /// </summary>
    public UsbTransportResumeHandler(
        ILogger logger,
        ServiceConfiguration config,
        IBackupReconnectSignal reconnectSignal,
        INpsSemaphoreGuard npsSemaphoreGuard,
        IDeviceStateView stateView,
        IDeviceResponsivenessProbe responsivenessProbe,
        ITransientTransportResumePolicy policy,
        IBackupWatchdogCoordinator watchdogCoordinator)
        : base(logger, "UsbResumeHandler")
    {
        _log = new LoggingHelper(logger, "UsbResumeHandler");
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _reconnectSignal = reconnectSignal ?? throw new ArgumentNullException(nameof(reconnectSignal));
        _npsSemaphoreGuard = npsSemaphoreGuard ?? throw new ArgumentNullException(nameof(npsSemaphoreGuard));
        _stateView = stateView ?? throw new ArgumentNullException(nameof(stateView));
        _responsivenessProbe = responsivenessProbe ?? throw new ArgumentNullException(nameof(responsivenessProbe));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _watchdogCoordinator = watchdogCoordinator ?? throw new ArgumentNullException(nameof(watchdogCoordinator));
    }

    public bool IsUsbPresent(string udid)
    {
        var state = _stateView.TryGetDevice(udid);
        // This reads the cached device snapshot and does not touch usbmuxd. A device the view does
        // not know about counts as not present.
        return state is not null && state.Transports.Contains(DeviceTransport.Usb);
    }

    /// <summary>
    /// Waits until a responsiveness probe returns a verdict that is NOT
    /// <see cref="DeviceResponsivenessVerdict.LockdownWedged"/>, re-probing
    /// after <paramref name="waitBeforeReprobe"/> with the delay from
    /// <paramref name="backoffFor"/>, at most <paramref name="maxProbes"/>
    /// extra times. Returns the last verdict; the caller decides what an
    /// exhausted wedge means.
    /// </summary>
    internal static async Task<DeviceResponsivenessVerdict> ProbeUntilReadyOrGoneAsync(
        Func<CancellationToken, Task<DeviceResponsivenessVerdict>> probe,
        Func<int, TimeSpan> backoffFor,
        int maxProbes,
        Func<int, TimeSpan, CancellationToken, Task> waitBeforeReprobe,
        CancellationToken cancellationToken)
    {
        // First probe governs whether we enter the loop at all — the
        // verdict may have already cleared by the time we re-check.
        var verdict = await probe(cancellationToken).ConfigureAwait(false);

        var wedgedProbes = 0;
        // The first probe is never counted, so up to maxProbes + 1 probes run in total. With
        // maxProbes 0 the first verdict is returned as is, and a negative value behaves the same
        // way.
        while (verdict == DeviceResponsivenessVerdict.LockdownWedged
               && wedgedProbes < maxProbes)
        {
            wedgedProbes++;
            // The backoff index starts at 1, so backoffFor(0) is never asked for.
            await waitBeforeReprobe(wedgedProbes, backoffFor(wedgedProbes), cancellationToken).ConfigureAwait(false);
            verdict = await probe(cancellationToken).ConfigureAwait(false);
        }

        return verdict;
    }

    /// <summary>
    /// Lightweight, read-only presence check against usbmuxd.
    ///
    /// <para>The probe runs under its own short timeout linked to the
    /// caller's token, and returns <em>true</em> on any
    /// inconclusive/timeout/exception outcome: only a definitive
    /// <em>negative</em> result is allowed to defer resume.</para>
    /// </summary>
    internal static async Task<bool> ProbeUsbmuxPresenceAsync(string udid, CancellationToken cancellationToken)
    {
        // A dedicated timeout CTS linked to the caller-supplied token bounds
        // the presence read.
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(UsbmuxPresenceProbeTimeout);
            var probeCt = timeoutCts.Token;

            // The outer catch only sees cancellation or timeout, because the lambda catches its
            // own failures; a pre-cancelled token stops Task.Run before the lambda starts, and
            // that also reads as present. A probe that ignores the token may keep running after
            // the caller has moved on.
            var present = await Task.Run(() =>
            {
                try
                {
                    var devices = Netimobiledevice.Usbmuxd.Usbmux.GetDeviceList(string.Empty, NullLogger.Instance);
                    // The comparison ignores case, so a UDID reported by usbmuxd in a different
                    // case still counts as the same device.
                    return devices.Any(d => string.Equals(
                        d.Serial, udid, StringComparison.OrdinalIgnoreCase));
                }
                catch (Exception)
                {
                    // Treat probe failure as "present" so we don't preempt a
                    // fast natural reconnect on a flaky deep-path error.
                    return true;
                }
            }, probeCt).ConfigureAwait(false);
            return present;
        }
        catch (Exception)
        {
            // Timed out or cancelled — treat as present.
            return true;
        }
    }

    /// <summary>
    /// Re-probes usbmuxd on a short fixed cadence
    /// (<see cref="UsbmuxReaddPollIntervalMs"/>, 500 ms) up to
    /// <paramref name="windowSeconds"/> and returns as soon as the usbmuxd
    /// device list contains the target UDID.
    ///
    /// Returns the elapsed milliseconds on a confirmed readd, or <c>null</c>
    /// when the window elapses. A failed usbmuxd read is ignored and polling
    /// continues. Honours cancellation between polls.
    /// </summary>
    private static async Task<long?> WaitForUsbmuxReaddAsync(
        string udid, int windowSeconds, CancellationToken cancellationToken)
    {
        var sw = Stopwatch.StartNew();
        var deadline = TimeSpan.FromSeconds(windowSeconds);
        // The window is checked before each poll, so a window of 0 or less returns null without
        // reading usbmuxd. The last poll can begin just before the deadline and finish past it.
        // For a 10 s window that means about 20 polls plus read time.
        while (sw.Elapsed < deadline)
        {
            // Cancellation is thrown as an exception, not returned as null, so callers can tell an
            // abandoned wait from an expired window.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var devices = Netimobiledevice.Usbmuxd.Usbmux.GetDeviceList(string.Empty, NullLogger.Instance);
                if (devices.Any(d =>
                        string.Equals(d.Serial, udid, StringComparison.OrdinalIgnoreCase)))
                {
                    sw.Stop();
                    // The elapsed time covers the whole wait, including failed reads and delays,
                    // and not only the final successful read.
                    return sw.ElapsedMilliseconds;
                }
            }
            catch (Exception)
            {
                // Transient usbmuxd read failure — keep polling within the
                // window.
            }

            await Task.Delay(UsbmuxReaddPollIntervalMs, cancellationToken).ConfigureAwait(false);
        }

        return null;
    }

    private BackupResult UsbResumeTerminal(
        Device device,
        BackupAttemptState state,
        DateTime startTime,
        int attempt,
        string? backupPath,
        string reason)
    {
        // Record the terminal outcome on the attempt first, then release a
        // stuck semaphore and surface the actionable result.
        state.RecordedOutcome = BackupOutcomeReason.ResumeExhausted;
        _npsSemaphoreGuard.RecoverIfStuck(device);
        _log.LogWarning(device, "[RETRY] USB transient drop unrecovered ({Reason}) after up to {Max} consecutive no-progress resume(s) / hard cap {HardCap} — surfacing actionable terminal state (#2289)", reason, _policy.NoProgressBudget(_config.Backup), _policy.HardCap(_config.Backup));
        _log.LogInfo(device, "[RETRY] BackupAttemptEnded Attempt={Attempt} Outcome=usb-transient-{Reason} TotalBytes=0", attempt, reason);
        return new BackupResult
        {
            Success = false,
            IsTransientRetry = true,
            Message = "The device stopped responding during the backup. Reconnect it with the USB cable and, if prompted, re-enter your passcode — the backup will resume where it left off.",
            BackupPath = backupPath,
            Duration = DateTime.UtcNow - startTime
        };
    }
}
