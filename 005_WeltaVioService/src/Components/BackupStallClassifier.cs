namespace WeltaVio.Service.Components
{
    // Value bundle of the stall-relevant inputs for ONE classifier call. Every field the
    // classifier needs to decide whether a backup has gone silent lives here - so
    // IBackupStallClassifier.Classify stays side-effect-free and the watchdog stays a
    // driver (it builds the snapshot each heartbeat and enacts the StallRecoveryAction
    // the verdict asks for).
    internal readonly record struct StallInputs(
        BackupTransport Transport,
        bool PasscodeGateCleared,
        bool RealTransferStarted,
        bool SnapshotReachedFinished,
        long TotalReceivedBytes,
        bool BytesAdvancedSinceLastHeartbeat,
        long LastFileReceivingTicks,
        long LastFileReceivedTicks,
        long LastProgressEventTicks,
        long LastStatusEventTicks,
        long StartTimeTicks,
        long NowTicks);

    // Thresholds for ONE classifier call. InactivityTimeout is the single-window
    // silence threshold: the backup must be silent for this long, after the passcode
    // gate cleared, before a stall is reported.
    internal readonly record struct StallThresholds(TimeSpan InactivityTimeout);

#if false // Duplicate of BackupAttemptManager.cs's BackupTransport, which is the one built.
    // Transport the backup runs over.
    internal enum BackupTransport
    {
        WiFi = 0,
        USB = 1,
        Unknown = 2,
    }
#endif

    // What the classifier decided about the attempt's activity. None = no stall
    // (gate closed, bytes moving, or silence below the threshold); ComponentEvent =
    // component-event absence stall; SnapshotFinished = the same absence after the
    // snapshot already reported finished.
    internal enum StallKind
    {
        None = 0,
        ComponentEvent = 1,
        SnapshotFinished = 2,
    }

    // What the watchdog SHOULD do about a stall verdict. None = nothing to do;
    // ReconnectAndResume = the first stall of the attempt, so reconnect and resume;
    // BudgetExhausted = a stall after a reconnect already fired. The attempt's one-shot
    // budget is owned by the watchdog (_reconnectSignalled), not by this bundle, so the
    // classifier stays pure - it just reports what it saw.
    internal enum StallRecoveryAction
    {
        None = 0,
        ReconnectAndResume = 1,
        BudgetExhausted = 2,
    }

    // The stall classifier's output bundle. Recovery says what kind of recovery is due
    // based on the silence window AND the budget state (first stall vs budget-exhausted).
    internal readonly record struct StallVerdict(StallKind Kind, StallRecoveryAction Recovery, double InactivitySeconds)
    {
        // True for any Kind other than None; the watchdog logs the heartbeat as stalled
        // on this and gates the reconnect signal on Recovery.
        public bool IsStalled => Kind != StallKind.None;

        // "Not stalled" verdict - the common case on every healthy heartbeat.
        public static readonly StallVerdict None = new(StallKind.None, StallRecoveryAction.None, 0.0);
    }

    // Pure stall classifier: takes a StallInputs snapshot plus thresholds and returns a
    // StallVerdict. A heartbeat whose bytes advanced suppresses the stall verdict.
    internal sealed class BackupStallClassifier : IBackupStallClassifier
    {
        // Returns a StallVerdict for the next watchdog tick. Pure - no side effects
        // (no broadcaster emission, no process control); the watchdog enacts the
        // recovery the verdict asks for.
        //
        //   - !PasscodeGateCleared => nothing to evaluate yet. Return None.
        //   - BytesAdvancedSinceLastHeartbeat => real byte progress; return None.
        //   - otherwise silence since the most recent event (or the attempt start when
        //     no event has fired) at or past thresholds.InactivityTimeout is a stall.
        public StallVerdict Classify(in StallInputs inputs, in StallThresholds thresholds, bool budgetExhausted)
        {
            // (a) Gate check FIRST, uniform across all transports: no gate-cleared
            // means no snapshot traffic yet.
            if (!inputs.PasscodeGateCleared)
                return StallVerdict.None;

            // (b) Byte-progress - any genuine byte advance since the last watchdog
            // heartbeat suppresses the stall verdict this tick.
            if (inputs.BytesAdvancedSinceLastHeartbeat)
                return StallVerdict.None;

            // A tick with no byte delta but fresh events is not a stall, because silence is
            // measured from the most recent event tick. With a 120 s timeout, a last event 125 s
            // ago gives 125 ≥ 120, which is a stall.
            var silencedFor = SilenceSecondsSinceLastEvent(in inputs);

            // Single silence window: once the backup has gone silent past
            // the threshold, it IS a stall.
            if (silencedFor >= thresholds.InactivityTimeout.TotalSeconds)
            {
                // A stall after the snapshot reported finished is reported as its own kind.
                var kind = inputs.SnapshotReachedFinished ? StallKind.SnapshotFinished : StallKind.ComponentEvent;
                // The budget only changes Recovery. Kind and InactivitySeconds are reported the
                // same whether this is the first stall or a later one.
                return new StallVerdict(kind, RecoveryFor(budgetExhausted), silencedFor);
            }

            return StallVerdict.None;
        }

        // Maps whether the one-shot reconnect/resume budget is already spent onto the recovery
        // the driver should enact. Budget NOT yet spent => ReconnectAndResume.
        // Budget already spent => BudgetExhausted.
        private static StallRecoveryAction RecoveryFor(bool budgetExhausted) =>
            budgetExhausted
                ? StallRecoveryAction.BudgetExhausted
                : StallRecoveryAction.ReconnectAndResume;

        // Seconds since the backup last showed ANY sign of life, measured from the MOST
        // RECENT of the four event ticks:
        //   - LastFileReceivingTicks   (keepalive component event)
        //   - LastProgressEventTicks   (progress component event)
        //   - LastStatusEventTicks     (any component event)
        //   - LastFileReceivedTicks    (per-file received indication)
        //
        // The StartTimeTicks fallback handles the case where no event has fired yet:
        // the silence clock then runs from the attempt start.
        private static double SilenceSecondsSinceLastEvent(in StallInputs inputs)
        {
            // Ticks of 0 mean "never fired" and lose to any real stamp in the max. All four being
            // 0 triggers the start-time fallback below.
            var mostRecentEventTicks = Max4(
                inputs.LastProgressEventTicks,
                inputs.LastStatusEventTicks,
                inputs.LastFileReceivedTicks,
                inputs.LastFileReceivingTicks);

            // If NO component event has ever fired, fall back to the start time
            // so the threshold check still has a meaningful base.
            var baseTicks = mostRecentEventTicks > 0 ? mostRecentEventTicks : inputs.StartTimeTicks;

            // (nowTicks - baseTicks) is converted to a TimeSpan and read
            // as TotalSeconds for the silence threshold check; negative values clamp to 0.
            var instMs = inputs.NowTicks - baseTicks;
            // Despite its name, instMs holds ticks (100 ns units), not milliseconds. Clamping
            // covers event stamps later than NowTicks, so silence never goes negative.
            if (instMs < 0) instMs = 0;
            // new TimeSpan(long) takes ticks, so 1,200,000,000 ticks reads as 120 s.
            return new TimeSpan(instMs).TotalSeconds;
        }

        private static long Max4(long a, long b, long c, long d)
        {
            var ab = a > b ? a : b;
            var cd = c > d ? c : d;
            return ab > cd ? ab : cd;
        }
    }
}
