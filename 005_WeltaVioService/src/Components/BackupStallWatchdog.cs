using Microsoft.Extensions.Logging;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Components
{
    // Heartbeat-driven backup stall watchdog.
    //
    // Every 15s the loop reads the attempt's activity counters and timestamps from
    // BackupAttemptState, builds a StallInputs snapshot and feeds it to the
    // IBackupStallClassifier, which decides whether the backup has gone silent for the
    // inactivity timeout *since the passcode gate cleared*. A heartbeat where bytes
    // actually moved (BytesAdvancedSinceLastHeartbeat) suppresses the stall verdict, so
    // a backup that is alive but seeing no event churn is not treated as stalled.
    // BytesAdvancedSinceLastHeartbeat is computed in this loop by comparing each
    // heartbeat's received-byte counter to the value one heartbeat prior.
    //
    // Per-heartbeat one-liner (LogInfo): Heartbeat t+Ns pct=N% files=+D (T) bytes=+B (total/free) [stubs=+S (N) saved=+B] last=<evt> Xs ago
    // The line pins a slow but healthy backup to its actual pace so support can tell
    // slow-but-progressing apart from quiet or truly wedged.
    // A stalled heartbeat line is LogWarning.
    //
    // On the first heartbeat the watchdog also emits one-time drive context:
    //   "Backup heartbeat started — drive=<vol> free=<userVisibleFree>"
    // (userVisibleFree = AvailableFreeSpace, honoring the disk quota).
    //
    // Disk-space push: when an IDiskSpaceLevelEvaluator is supplied, each heartbeat asks
    // it to evaluate the backup drive. The evaluator is optional (null = no evaluation).
    //
    // Dispose contract: DisposeAsync() awaits the heartbeat loop; the loop ends when the
    // owner of _heartbeatCts cancels it.
    internal sealed class BackupStallWatchdog : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// One heartbeat every 15 s, so the bytes-moved flag and every per-tick delta cover a 15 s
        /// window. A stall can only be reported on a tick, which means it shows up as much as 15 s
        /// after the inactivity timeout is crossed.
        /// </summary>
        private const int HeartbeatIntervalMs = 15000;

        private readonly IStatusBroadcaster _statusBroadcaster;

        // Disk-space level evaluator. Optional - null = the evaluation is
        // skipped.
        private readonly IDiskSpaceLevelEvaluator? _diskSpaceEvaluator;

        // Read-only stall classifier. Owns the silence-window logic;
        // takes a StallInputs snapshot + thresholds and returns a StallVerdict with
        // no side effects.
        private readonly IBackupStallClassifier _classifier;

        // Reconnect-and-resume signal. On a ReconnectAndResume verdict the watchdog
        // signals the worker so the stuck attempt can be reconnected and resumed.
        // Fires ONCE per attempt via _reconnectSignalled.
        private readonly IBackupReconnectSignal _reconnectSignal;

        private readonly WeltaVio.Devices.Contracts.Models.Device _device;
        private readonly string _backupPath;
        private readonly BackupAttemptState _state;
        private readonly double _hardStallSec;
        /// <summary>
        /// The token comes from the caller, and this class only reads it. Cancelling it is the only
        /// way the loop ends, so DisposeAsync waits until the owner cancels.
        /// </summary>
        private readonly CancellationTokenSource _heartbeatCts;
        private readonly Task _loopTask;

        // Prior-tick counters for this-heartbeat delta computation.
        private int _prevFileReceivedCount;
        private long _prevTotalReceivedBytes;
        private int _prevStubCount;
        private long _prevStubBytes;

        // Startup context line (drive + free) emitted once on the first heartbeat.
        private bool _startupLineLogged;

        // Latch so the reconnect signal fires at most once per attempt (the classifier
        // re-evaluates every heartbeat; the signal must not re-fire each one).
        private bool _reconnectSignalled;

        // Transport and thresholds passed into the classifier on every tick.
        private readonly BackupTransport _transport;
        private readonly StallThresholds _thresholds;

        public BackupStallWatchdog(
            WeltaVio.Devices.Contracts.Models.Device device,
            string backupPath,
            BackupAttemptState state,
            CancellationTokenSource heartbeatCts,
            double hardStallSec,
            IStatusBroadcaster statusBroadcaster,
            IBackupStallClassifier classifier,
            IBackupReconnectSignal reconnectSignal,
            BackupTransport transport,
            StallThresholds thresholds,
            ILogger logger,
            IDiskSpaceLevelEvaluator? diskSpaceEvaluator = null)
            : base(logger, "Stall Watchdog")
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _backupPath = backupPath ?? throw new ArgumentNullException(nameof(backupPath));
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _heartbeatCts = heartbeatCts ?? throw new ArgumentNullException(nameof(heartbeatCts));
            // hardStallSec is never range-checked. A value of 0 or below means the slow-response
            // warning fires on the first stalled tick.
            _hardStallSec = hardStallSec;
            _statusBroadcaster = statusBroadcaster ?? throw new ArgumentNullException(nameof(statusBroadcaster));
            // The classifier + reconnect signal are constructor-injected deps of the watchdog.
            _classifier = classifier ?? throw new ArgumentNullException(nameof(classifier));
            _reconnectSignal = reconnectSignal ?? throw new ArgumentNullException(nameof(reconnectSignal));
            // These two are value types stored as passed. Every tick hands the same transport and
            // thresholds to the classifier.
            _transport = transport;
            _thresholds = thresholds;

            _diskSpaceEvaluator = diskSpaceEvaluator;

            // Seeding the prior counters from the current state means the first heartbeat reports
            // only activity since construction. It does not report totals carried over from
            // earlier in the attempt.
            _prevFileReceivedCount = _state.FileReceivedEventCount;
            _prevTotalReceivedBytes = Interlocked.Read(ref _state.TotalReceivedBytes);
            _prevStubCount = _state.MidFlightStubCount;
            _prevStubBytes = Interlocked.Read(ref _state.MidFlightStubBytes);

            // Fire-and-forget: the loop runs until _heartbeatCts is cancelled.
            _loopTask = Task.Run(RunAsync, heartbeatCts.Token);
        }

        public async ValueTask DisposeAsync()
        {
            // Waiting blocks until the loop exits, which can take up to one 15 s delay after
            // cancellation if Task.Delay has not observed it yet. If the token is never cancelled,
            // dispose never returns.
            try { await _loopTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* expected */ }
            catch (Exception ex)
            {
                LogWarning("Stall watchdog task faulted during dispose: {Error}", ex.Message);
            }
        }

        private async Task RunAsync()
        {
            try
            {
                while (!_heartbeatCts.Token.IsCancellationRequested)
                {
                    // The delay comes first, so no heartbeat fires at t+0. A cancellation during
                    // the delay throws OperationCanceledException out of the loop, and nothing
                    // partial is logged for that tick.
                    await Task.Delay(HeartbeatIntervalMs, _heartbeatCts.Token).ConfigureAwait(false);
                    // First heartbeat: one-time drive + free context line.
                    EmitStartupLineIfFirstHeartbeat();

                    var now = DateTime.UtcNow;
                    var nowTicks = now.Ticks;
                    // StartTime is subtracted from UtcNow, so it must be a UTC DateTime or elapsed
                    // t+ will be shifted by the local offset.
                    var elapsedSec = (now - _state.StartTime).TotalSeconds;

                    // Progress-shaped proxy for "LAST Progress" - most recent of the
                    // progress component events.
                    var lastProgressTicks = Interlocked.Read(ref _state.LastProgressEventTicks);

                    // The 'FileReceiving' keepalive component event.
                    var lastFileReceivingTicks = Interlocked.Read(ref _state.LastFileReceivingTicks);

                    // The per-file 'BackupFileReceived' indication.
                    var lastFileReceivedTicks = Interlocked.Read(ref _state.LastFileReceivedTicks);

                    // ANY library status event overall.
                    var lastStatusEventTicks = Interlocked.Read(ref _state.LastStatusEventTicks);

                    // "last=<evt> <X>s ago" - the most recent event across all component
                    // kinds (stub ticks are byte-only, not component events, so they
                    // don't count).
                    var (mostRecentAgo, mostRecentName) = MostRecent(
                        ("Progress", AgoSec(now, lastProgressTicks)),
                        ("Status", AgoSec(now, lastStatusEventTicks)),
                        ("Recv", AgoSec(now, lastFileReceivedTicks)),
                        ("Recving", AgoSec(now, lastFileReceivingTicks)));

                    // Per-heartbeat deltas vs prior tick.
                    var curFiles = _state.FileReceivedEventCount;
                    var curBytes = Interlocked.Read(ref _state.TotalReceivedBytes);
                    var curStubs = _state.MidFlightStubCount;
                    var curStubBytes = Interlocked.Read(ref _state.MidFlightStubBytes);

                    var filesDelta = curFiles - _prevFileReceivedCount;
                    // The deltas are plain subtractions. If a counter in the state were ever
                    // reset, the delta goes negative: the bytes figure then prints "?" and
                    // bytesMoved reads false.
                    var bytesDelta = curBytes - _prevTotalReceivedBytes;
                    var stubsDelta = curStubs - _prevStubCount;
                    var stubBytesDelta = curStubBytes - _prevStubBytes;

                    // Did any received bytes move since the previous heartbeat -
                    // the byte-progress signal the stall classifier uses to suppress a
                    // stall verdict while real work is still going. It rides the
                    // StallInputs snapshot into the classifier.
                    var bytesMoved = bytesDelta > 0;

                    // Prior values are replaced before classification, so each tick's delta covers
                    // exactly one interval whatever the verdict or any later failure.
                    _prevFileReceivedCount = curFiles;
                    _prevTotalReceivedBytes = curBytes;
                    _prevStubCount = curStubs;
                    _prevStubBytes = curStubBytes;

                    // ----- Classifier call (the single decision point) -----
                    // Builds a StallInputs from the counters + movement flag and asks the
                    // classifier for a verdict. hardStallSec is still used below for the
                    // slow-response warning.
                    var stallInputs = new StallInputs(
                        Transport: _transport,
                        PasscodeGateCleared: _state.RealTransferStarted, // bool: passcode/first-byte gate cleared
                        RealTransferStarted: _state.RealTransferStarted,
                        SnapshotReachedFinished: _state.SnapshotReachedFinished,
                        TotalReceivedBytes: curBytes,
                        BytesAdvancedSinceLastHeartbeat: bytesMoved,
                        LastFileReceivingTicks: lastFileReceivingTicks,
                        LastFileReceivedTicks: lastFileReceivedTicks,
                        LastProgressEventTicks: lastProgressTicks,
                        LastStatusEventTicks: lastStatusEventTicks,
                        StartTimeTicks: _state.StartTime.Ticks,
                        NowTicks: nowTicks);

                    // The latch is passed in as budgetExhausted. After the first signal, every
                    // later stall verdict comes back as BudgetExhausted instead of
                    // ReconnectAndResume.
                    var alreadySignalled = _reconnectSignalled;
                    var verdict = _classifier.Classify(stallInputs, _thresholds, budgetExhausted: alreadySignalled);
                    var stalled = verdict.IsStalled;

                    // ----- Heartbeat line (one per tick, whether stalled or not) -----
                    EmitHeartbeatLine(
                        elapsedSec, stalled,
                        filesDelta, curFiles,
                        bytesDelta, curBytes,
                        stubsDelta, curStubs, stubBytesDelta,
                        mostRecentName, mostRecentAgo);

                    // ----- Reconnect/Resume signal (fires ONCE per attempt) -----
                    if (stalled)
                    {
                        // The && !_reconnectSignalled check repeats the classifier's budget logic.
                        // A classifier that ignored budgetExhausted still could not cause a second
                        // signal.
                        if (verdict.Recovery == StallRecoveryAction.ReconnectAndResume && !_reconnectSignalled)
                        {
                            SignalReconnectAndResume(verdict);
                        }

                        // "silent Xs" is the classifier's own InactivitySeconds (the same silence
                        // window it fired on); fall back to the most-recent-event figure only if the
                        // verdict carries 0.
                        var stallSilentSec = verdict.InactivitySeconds > 0
                            ? verdict.InactivitySeconds
                            : (mostRecentAgo >= 0 ? mostRecentAgo : elapsedSec);
                        // The warning is only considered on stalled ticks. A backup that keeps
                        // moving bytes never triggers it, however long its component events stay
                        // silent.
                        await MaybeFireSlowResponseWarningAsync(stallSilentSec, elapsedSec).ConfigureAwait(false);
                    }

                    // ----- Disk-space level evaluation -----
                    // Runs on every tick. Null-guard + try/catch live in the dedicated
                    // helper so the main loop body stays free of the nested-try shape.
                    await MaybeEvaluateDiskSpaceLevelAsync().ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // Backup finished - normal.
            }
            catch (ObjectDisposedException)
            {
                // Cancellation source disposed mid-delay - race against
                // teardown.
            }
        }

        /// <summary>
        /// Signals the reconnect-and-resume handler so the stalled attempt can be
        /// reconnected and resumed incrementally.
        /// </summary>
        private void SignalReconnectAndResume(StallVerdict verdict)
        {
            // Latch BEFORE signalling so a later heartbeat tick cannot re-fire the
            // signal - per-attempt single-fire.
            _reconnectSignalled = true;

            // The returned delivered flag is only logged. A false result does not reset the latch,
            // so no retry happens on the next tick.
            var delivered = _reconnectSignal.Signal(_device.Udid);

            LogWarning(_device,
                "Stall detected ({Kind}, silent {InactivitySec:F0}s, transport {Transport}) — signalling reconnect-and-resume (delivered={Delivered}); "
                + "backup will resume incrementally at a safe boundary",
                verdict.Kind, verdict.InactivitySeconds, _transport, delivered);
        }

        /// <summary>One-time drive context, emitted on the first heartbeat.
        /// Drive free space uses AvailableFreeSpace (NOT TotalFreeSpace) so the context
        /// reflects what the process can actually write. Defensive: every read is wrapped so
        /// a flaky drive can never break the heartbeat.</summary>
        private void EmitStartupLineIfFirstHeartbeat()
        {
            if (_startupLineLogged) return;
            // The flag is set before the drive reads, so a failed read still counts as the one
            // startup line. It is not retried.
            _startupLineLogged = true;

            string? drive = null;
            long? free = null;
            try
            {
                // GetPathRoot returns null for a null path and an empty string for a relative
                // path. The ?? fallback only covers null, and the catch below handles the
                // resulting DriveInfo failures.
                drive = Path.GetPathRoot(_backupPath) ?? _backupPath;
                var di = new DriveInfo(drive);
                free = di.AvailableFreeSpace; // userVisibleFree - honors the disk quota
            }
            catch { /* keep nulls */ }

            LogInfo(_device,
                "Backup heartbeat started — drive={Drive} free={Free}",
                drive ?? "?",
                free.HasValue ? FormatBytes(free.Value) : "?");
        }

        /// <summary>Per-heartbeat one-liner. LogInfo normally, LogWarning on a stalled tick.
        /// Carries last=... so support can tell bytes-only flowing from a quiet link.
        /// Appends received/free bytes, stub deltas, and a stalled tag.</summary>
        private void EmitHeartbeatLine(
            double elapsedSec, bool stalled,
            int filesDelta, int curFiles,
            long bytesDelta, long curBytes,
            int stubsDelta, int curStubs, long stubBytesDelta,
            string mostRecentName, double mostRecentAgo)
        {
            // Drive free, best-effort. A drive letter can vanish; never fault the loop.
            string? driveFree = null;
            try
            {
                var drive = Path.GetPathRoot(_backupPath) ?? _backupPath;
                var di = new DriveInfo(drive);
                // If the drive read fails, the whole received/free suffix is dropped, including
                // the received total. The line then shows only bytes=+delta.
                driveFree = FormatBytes(curBytes) + "/" + FormatBytes(di.AvailableFreeSpace) + " free";
            }
            catch { /* keep nulls */ }

            var stalledTag = stalled ? " (stalled)" : "";
            var driveSuffix = driveFree != null ? " (" + driveFree + ")" : "";

            // stubs= / saved= suffix when any stub work is happening.
            // stubs shows the delta plus the current count; saved shows the stub byte delta.
            var stubsSuffix = (stubsDelta > 0 || curStubs > 0)
                ? $" stubs=+{stubsDelta} ({curStubs}) saved=+{FormatBytes(stubBytesDelta)}"
                : "";

            // "last=<evt> Xs ago" - most recent library/component event, so support can see
            // whether only bytes are flowing while component events stay silent.
            var lastSuffix = mostRecentAgo < 0
                ? "no library events yet"
                : $"last={mostRecentName} {mostRecentAgo:F0}s ago";

            var message =
                $"Heartbeat{stalledTag} t+{elapsedSec:F0}s pct={_state.LastDevicePct}% " +
                $"files=+{filesDelta} ({curFiles}) bytes=+{FormatBytes(bytesDelta)}{driveSuffix}" +
                $"{stubsSuffix} {lastSuffix}";

            if (stalled)
                LogWarning(_device, message);
            else
                LogInfo(_device, message);
        }

        /// <summary>
        /// Slow-response warning gated on hardStallSec. Fires ONCE per attempt when the
        /// stall-silence window crosses the threshold, broadcasting BackupSlowResponse -
        /// data is loading slowly, backup continuing.
        ///
        /// The one-shot flag lives on the per-attempt AttemptState.
        /// </summary>
        private async Task MaybeFireSlowResponseWarningAsync(double inactivitySec, double elapsedSec)
        {
            // The one-shot flag lives on the attempt state rather than the watchdog. It survives
            // as long as that state object does, and any other code that sets the flag also
            // suppresses this warning.
            if (inactivitySec < _hardStallSec || _state.SlowResponseWarningFired)
                return;

            // The flag is set before the broadcast, so a failed broadcast is logged but never
            // retried on later ticks.
            _state.SlowResponseWarningFired = true;
            LogWarning(_device,
                "Slow response: no library events for {InactivitySec:F0}s " +
                "(threshold {HardStallSec:F0}s) — backup continues",
                inactivitySec, _hardStallSec);

            // Informational only - the backup runs to completion. Best-effort.
            try
            {
                // Cancelling the heartbeat token during the broadcast throws
                // OperationCanceledException. The catch below logs that as a broadcast failure,
                // and the loop then ends at its next delay.
                await _statusBroadcaster.BroadcastBackupSlowResponseWarningAsync(
                    _device, inactivitySec, _hardStallSec, elapsedSec, _heartbeatCts.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogWarning(_device, "Failed to broadcast slow response warning: {Error}", ex.Message);
            }
        }

        /// <summary>
        /// Lets the disk-space evaluator check the backup drive. Best-effort; a flaky
        /// drive or a broadcast failure must never break the heartbeat loop, so the
        /// null-guard + own try/catch keep the main loop body clean of nested-try
        /// shapes. A no-op when no evaluator is wired.
        /// </summary>
        private async Task MaybeEvaluateDiskSpaceLevelAsync()
        {
            if (_diskSpaceEvaluator == null) return;

            try
            {
                await _diskSpaceEvaluator.EvaluateAsync(_backupPath, _heartbeatCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Backup finished - the outer loop's own cancellation handles it.
            }
            catch (Exception ex)
            {
                // Failures are logged at Debug only. An evaluator that fails every tick produces
                // one Debug line per 15 s.
                LogDebug(_device, "Disk-space level evaluation failed: {Error}", ex.Message);
            }
        }

        /// <summary>Seconds since a ticks-stamped timestamp (UTC), or -1 when it never fired.</summary>
        private static double AgoSec(DateTime now, long ticks) =>
            ticks == 0 ? -1 : (now - new DateTime(ticks, DateTimeKind.Utc)).TotalSeconds;

        /// <summary>The smallest non-negative seconds-ago among the named events (the most recent
        /// event overall), or (-1, "") when none has ever fired.</summary>
        private static (double Ago, string Name) MostRecent(params (string Name, double Ago)[] events)
        {
            // Ties keep the first event in argument order, because the comparison is strict. So if
            // Progress and Status share a tick, "Progress" is shown.
            var best = (Ago: -1.0, Name: "");
            foreach (var e in events)
                if (e.Ago >= 0 && (best.Ago < 0 || e.Ago < best.Ago))
                    best = (e.Ago, e.Name);
            return best;
        }

        /// <summary>Short human-readable byte formatting for the heartbeat line (GB/MB/KB). '?' for
        /// negative values.</summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 0) return "?";
            // The thresholds are binary: 1073741824 = 1024³ and 1048576 = 1024². GB keeps one
            // decimal and the smaller units are whole numbers, so 1610612736 bytes prints "1.5GB".
            if (bytes >= 1073741824L) return $"{bytes / 1073741824.0:F1}GB";
            if (bytes >= 1048576L) return $"{bytes / 1048576.0:F0}MB";
            if (bytes >= 1024L) return $"{bytes / 1024.0:F0}KB";
            return $"{bytes}B";
        }
    }
}
