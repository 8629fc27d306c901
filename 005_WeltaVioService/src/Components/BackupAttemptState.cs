using Netimobiledevice.Backup;
using WeltaVio.Core.Models;
using System.Collections.Concurrent;

namespace WeltaVio.Service.Components;

/// <summary>
/// Per-attempt transient state captured during a single RunBackup invocation.
/// </summary>
internal sealed class BackupAttemptState
{
    /// <summary>
    /// Both watchdog timestamps start at the attempt start, so stall intervals measure from that
    /// moment even if no progress event or percentage change ever arrives.
    /// </summary>
    public BackupAttemptState(DateTime startTimeUtc, int attemptNumber = 0, BackupRunState? run = null)
    {
        StartTime = startTimeUtc;
        LastProgressEventTicks = startTimeUtc.Ticks;
        LastDevicePctChangeTicks = startTimeUtc.Ticks;
        AttemptNumber = attemptNumber;
        Run = run;
    }

    public DateTime StartTime { get; }

    /// <summary>
    /// 1-based attempt index, 0 if the caller did not supply one.
    /// </summary>
    public int AttemptNumber { get; }

    /// <summary>
    /// Long-lived per-trigger run state. Null when the caller did not supply one.
    /// </summary>
    public BackupRunState? Run { get; }

    public bool PasscodeRequiredFired;
    public bool BackupProgressingFired;
    public bool SlowResponseWarningFired;
    public bool PasscodeAccepted;
    public bool RealTransferStarted;

    /// <summary>
    /// Count of mid-flight files classified as stubs.
    /// </summary>
    public int MidFlightStubCount;

    /// <summary>
    /// Count of mid-flight files classified as keeps. Paired with <see cref="MidFlightStubCount"/>.
    /// </summary>
    public int MidFlightKeepCount;

    /// <summary>
    /// Sum of file sizes across all mid-flight stubs.
    /// </summary>
    public long MidFlightStubBytes;

    /// <summary>
    /// Sum of file sizes across all mid-flight keeps.
    /// </summary>
    public long MidFlightKeepBytes;

    // ---- Progress diagnostics ----
    public int FileReceivingEventCount;
    public int FileReceivedEventCount;
    public int ProgressEventCount;
    public int StatusEventCount;
    public long TotalReceivedBytes;

    /// <summary>
    /// Timestamp of the most recent progress event regardless of kind.
    /// </summary>
    public long LastProgressEventTicks;
    public long LastFileReceivingTicks;
    public long LastFileReceivedTicks;
    public long LastStatusEventTicks;

    /// <summary>
    /// Most recent throughput stats observed during an in-flight transfer. Null when none were observed.
    /// </summary>
    public (long Bytes, TimeSpan Elapsed, long Baseline, TimeSpan Idle)? ThroughputStats;

    /// <summary>
    /// Highest device-reported progress percentage observed during this attempt, and the
    /// ticks at which it last changed.
    /// </summary>
    public int LastDevicePct;
    public long LastDevicePctChangeTicks;

    /// <summary>
    /// Background silence watchdogs registered for this attempt, keyed by their heartbeat CTS.
    /// </summary>
    private readonly List<(CancellationTokenSource Cts, IAsyncDisposable Watchdog)> _stallWatchdogs = new();
    private readonly object _watchdogGate = new();

    public BackupOutcomeReason RecordedOutcome;

    /// <summary>
    /// -1 sits below any device percentage, so the first one observed always counts as a change.
    /// </summary>
    public int LastLoggedDevicePct = -1;
    /// <summary>
    /// Caps classification log lines per attempt; nothing here resets it, so it lasts for the whole
    /// attempt.
    /// </summary>
    public int ClassifyLogBudget = 500;
    public ConcurrentDictionary<string, byte> ClassifySeenTuples { get; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// -1 is below every snapshot state, so the first observation always raises the mark.
    /// </summary>
    private int _highestSnapshotState = -1;

    /// <summary>
    /// Capture the most recently observed <see cref="SnapshotState"/> for this attempt. Monotonic
    /// — observing a lower value after a higher one does not regress the high-water mark.
    /// </summary>
    public void ObserveSnapshotState(SnapshotState snapshotState)
    {
        // Lock-free maximum: retries the compare-exchange until the stored value is at least this
        // one. A lost race against a higher value ends the loop with no write, so the mark never
        // goes down.
        int value = (int)snapshotState;
        int observed = Volatile.Read(ref _highestSnapshotState);
        while (value > observed)
        {
            int swapped = Interlocked.CompareExchange(ref _highestSnapshotState, value, observed);
            if (swapped == observed) { return; }
            observed = swapped;
        }
    }

    /// <summary>
    /// True iff the snapshot state reached Finished during this attempt.
    /// </summary>
    public bool SnapshotReachedFinished => Volatile.Read(ref _highestSnapshotState) >= (int)SnapshotState.Finished;

    /// <summary>
    /// The same heartbeat CTS may be registered more than once; all its entries are returned
    /// together by TakeStallWatchdogs.
    /// </summary>
    public void RegisterStallWatchdog(CancellationTokenSource heartbeatCts, IAsyncDisposable watchdog)
    {
        lock (_watchdogGate)
        {
            _stallWatchdogs.Add((heartbeatCts, watchdog));
        }
    }

    /// <summary>
    /// Drain and return all watchdogs registered for the given heartbeat CTS.
    /// </summary>
    public IReadOnlyList<IAsyncDisposable> TakeStallWatchdogs(CancellationTokenSource heartbeatCts)
    {
        // Collecting and removing happen under one lock, so a watchdog registered concurrently is
        // either drained now or kept for the next call, never lost or returned twice.
        lock (_watchdogGate)
        {
            if (_stallWatchdogs.Count == 0) { return Array.Empty<IAsyncDisposable>(); }
            List<IAsyncDisposable> drained = new();
            foreach (var (cts, watchdog) in _stallWatchdogs)
            {
                // Matches the exact CTS instance, not an equal one.
                if (!ReferenceEquals(cts, heartbeatCts)) { continue; }
                drained.Add(watchdog);
            }
            _stallWatchdogs.RemoveAll(entry => ReferenceEquals(entry.Cts, heartbeatCts));
            // Returns the shared empty array when nothing matched.
            return drained.Count == 0 ? Array.Empty<IAsyncDisposable>() : drained;
        }
    }
}
