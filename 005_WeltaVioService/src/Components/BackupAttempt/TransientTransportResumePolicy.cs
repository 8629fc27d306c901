using System.Runtime.CompilerServices;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models;

namespace WeltaVio.Service.Components.BackupAttempt;

/// <summary>
/// Pure pacing and budget rules for resuming a backup after transient transport failures.
/// </summary>
internal sealed class TransientTransportResumePolicy : ComponentBase, ITransientTransportResumePolicy
{
    // Base/max reconnect-resume backoff for the VersionExchange-FIN and VersionExchange-timeout
    // cohorts; linear in the retry number, capped at the max.
    private static readonly TimeSpan ResumeVersionExchangeFinBaseBackoff = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ResumeVersionExchangeFinMaxBackoff = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan ResumeVersionExchangeTimeoutBaseBackoff = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ResumeVersionExchangeTimeoutMaxBackoff = TimeSpan.FromSeconds(60);

    public TransientTransportResumePolicy(ILogger logger)
        : base(logger, "TransientResumePolicy")
    {
    }

    /// <summary>
    /// Retry 1 gives 2s, retry 3 gives 6s, and from retry 6 onward the result stays at the 12s cap;
    /// retry values below 1 are treated as 1.
    /// </summary>
    internal static TimeSpan ResumeVersionExchangeFinBackoffFor(int retry)
    {
        var r = retry < 1 ? 1 : retry;
        var backoff = TimeSpan.FromTicks(ResumeVersionExchangeFinBaseBackoff.Ticks * r);
        return backoff > ResumeVersionExchangeFinMaxBackoff ? ResumeVersionExchangeFinMaxBackoff : backoff;
    }

    /// <summary>
    /// Retry 1 gives 15s, retry 3 gives 45s, and from retry 4 onward the result stays at the 60s
    /// cap.
    /// </summary>
    internal static TimeSpan ResumeVersionExchangeTimeoutBackoffFor(int retry)
    {
        var r = retry < 1 ? 1 : retry;
        var backoff = TimeSpan.FromTicks(ResumeVersionExchangeTimeoutBaseBackoff.Ticks * r);
        return backoff > ResumeVersionExchangeTimeoutMaxBackoff ? ResumeVersionExchangeTimeoutMaxBackoff : backoff;
    }

    // Locked-Wi-Fi lockdown probe limits: at most this many probes, with a backoff that is
    // linear in the probe number from the base, capped at the max.
    internal const int LockdownWedgedMaxProbes = 4;
    private static readonly TimeSpan LockdownWedgedBaseBackoff = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan LockdownWedgedMaxBackoff = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Probe 1 gives 10s, probe 4 gives 40s, and probe 5 or more would hit the 45s cap.
    /// </summary>
    internal static TimeSpan LockdownWedgedBackoffFor(int probe)
    {
        var p = probe < 1 ? 1 : probe;
        var backoff = TimeSpan.FromTicks(LockdownWedgedBaseBackoff.Ticks * p);
        return backoff > LockdownWedgedMaxBackoff ? LockdownWedgedMaxBackoff : backoff;
    }

    // USB forward-progress test for the run-loop "no convergence" guard. A USB reconnect cycle
    // MADE FORWARD PROGRESS if the snapshot grew on either counter between the attempt's start and
    // end. Strictly greater than: equality means zero bytes AND zero files moved.
    internal static bool MadeForwardProgress(
        long bytesBefore, long bytesAfter, int filesBefore, int filesAfter)
        => bytesAfter > bytesBefore || filesAfter > filesBefore;

    /// <summary>
    /// The total/no-progress decision for the USB terminal-failure resume loop. The no-progress
    /// budget is checked first (it exhausts even when total &lt; hard cap), then the total hard cap.
    /// </summary>
    internal enum UsbResumeContinuation { Continue, NoProgressBudgetExhausted, HardCapReached }

    internal static UsbResumeContinuation DecideUsbResumeContinuation(
        int totalResumes, int consecutiveNoProgress, int noProgressBudget, int hardCap)
    {
        // Checked first so a stalled loop stops as no-progress even when the total is still under
        // the cap.
        if (consecutiveNoProgress >= noProgressBudget)
            return UsbResumeContinuation.NoProgressBudgetExhausted;
        if (totalResumes >= hardCap)
            return UsbResumeContinuation.HardCapReached;
        return UsbResumeContinuation.Continue;
    }

    /// <summary>
    /// Predicate: should a USB InterMessage timeout be RESUMED rather than finalized as a terminal
    /// failure? A resume is attempted only when the backup is not a Wi-Fi backup and neither the
    /// caller's cancellation token nor the backup run's cancellation source has fired.
    /// </summary>
    internal static bool ShouldResumeUsbInterMessageTimeout(
        bool isWifiBackup, CancellationToken cancellationToken, CancellationTokenSource backupRunCts)
        => !isWifiBackup && !cancellationToken.IsCancellationRequested && !backupRunCts.IsCancellationRequested;

    /// <summary>No-progress resume budget: the configured reconnect-resume budget, at least 1.</summary>
    public int NoProgressBudget(BackupConfiguration backup)
        => Math.Max(1, backup.ReconnectResumeBudget);

    /// <summary>Hard cap on TOTAL resumes. Clamped to &gt;= the no-progress budget so the cap never
    /// undercuts it.</summary>
    public int HardCap(BackupConfiguration backup)
        => Math.Max(NoProgressBudget(backup), backup.ReconnectResumeHardCap);

    /// <summary>
    /// A retry below 1 or a non-positive base returns zero, meaning no wait. Retries beyond the
    /// multiplier table reuse its last entry; for example, with three multipliers, retry 7 uses the
    /// third one.
    /// </summary>
    internal static TimeSpan EscalatingBackoffFor(int retry, TimeSpan baseBackoff)
    {
        if (baseBackoff <= TimeSpan.Zero || retry < 1)
            return TimeSpan.Zero;

        ReadOnlySpan<int> multipliers = BackupConfiguration.WiFiEmptyReplyFinBackoffMultipliers;
        if (multipliers.Length == 0)
            return baseBackoff; // defensive fallback

        var idx = Math.Min(retry - 1, multipliers.Length - 1);
        return baseBackoff * multipliers[idx];
    }

    /// <summary>
    /// Pick the DownloadFiles browse timeout for the device's transport.
    /// Returns null (service default applies) when not a Wi-Fi backup OR when
    /// <see cref="BackupConfiguration.KeepSetBrowseTimeoutSec"/> is 0 (explicit opt-out).
    /// Returns the configured value as a <see cref="TimeSpan"/> for Wi-Fi path when &gt; 0.
    /// </summary>
    internal static TimeSpan? SelectKeepSetBrowseTimeout(bool isWifi, BackupConfiguration backup)
    {
        // Zero or negative disables the override, so the service default applies.
        if (!isWifi || backup.KeepSetBrowseTimeoutSec <= 0)
            return null;

        return TimeSpan.FromSeconds(backup.KeepSetBrowseTimeoutSec);
    }
}
