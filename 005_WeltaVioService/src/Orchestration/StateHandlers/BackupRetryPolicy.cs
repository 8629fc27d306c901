using WeltaVio.Core.IPC.Events;
using WeltaVio.Core.Models;

namespace WeltaVio.Service.Orchestration.StateHandlers;

/// <summary>
/// Decides whether BackingUp's inner retry loop should re-invoke the backup
/// engine, how to back off between attempts, and how to classify a lost attempt
/// (transient vs persistent vs the user-cancel subtype).
/// Factored out of the BackingUp state handler as an injectable policy so the
/// rules below can be exercised deterministically:
///   1. CanRetry gating — a Persistent failure, and the UserCancel subtype,
///      are never retried; only a Transient failure retries, and only under
///      the attempt cap.
///   2. The backoff math — linear, 5s x attemptNumber.
///   3. Classify — the transient vs persistent decision for a lost attempt.
///
/// Thread Safety: the delay is fixed; every method takes its inputs explicitly
/// and touches no shared mutable state.
/// </summary>
public sealed class BackupRetryPolicy
{
    /// <summary>
    /// The fixed base delay. Retry N waits BaseDelay * N before re-invoking the
    /// backup engine — 5s before the 2nd attempt, 10s before the 3rd.
    /// </summary>
    private static readonly TimeSpan BaseDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Decides whether a lost attempt should be retried: only a Transient
    /// failure retries, and only while attempts remain under the cap. A
    /// Persistent failure is never retried — retrying a deterministic failure
    /// is pointless. The UserCancel subtype is never retried either: firing
    /// again would silently resurrect the backup the user just stopped.
    /// </summary>
    /// <param name="attemptNumber">1-based number of the attempt that just lost.</param>
    /// <param name="maxAttempts">Total attempts allowed (the cap).</param>
    /// <param name="kind">The classified failure kind.</param>
    /// <returns>True when another attempt should run; otherwise false.</returns>
    public bool CanRetry(int attemptNumber, int maxAttempts, BackupFailureKind kind)
    {
        // UserCancel is tested before the attempt count, so a cancel on the first attempt still
        // stops here even though attempts remain under the cap.
        if (kind is BackupFailureKind.UserCancel or BackupFailureKind.Persistent)
        {
            return false;
        }

        // With a cap of 3, attempts 1 and 2 may retry and attempt 3 may not; a cap of 0 or 1 never
        // retries.
        return attemptNumber < maxAttempts;
    }

    /// <summary>
    /// Linear growing delay before retry N: BaseDelay * N. Retry 1 → 5s,
    /// retry 2 → 10s. A non-positive attempt yields zero.
    /// </summary>
    /// <param name="attemptNumber">1-based number of the attempt that just lost.</param>
    /// <returns>The TimeSpan to delay before the next attempt.</returns>
    public TimeSpan GetRetryDelay(int attemptNumber)
    {
        // Guards against a zero or negative attempt number producing a zero or negative TimeSpan
        // from the multiplication.
        if (attemptNumber <= 0)
        {
            return TimeSpan.Zero;
        }

        // Multiplies raw ticks, so attempt 3 gives 15s; the delay grows with no upper bound.
        return TimeSpan.FromTicks(BaseDelay.Ticks * attemptNumber);
    }

    /// <summary>
    /// Classifies a lost attempt by its BackupResult: IsTransientRetry
    /// classifies Transient regardless of the message; otherwise a message
    /// containing "exit code -1" classifies Transient; anything else is
    /// Persistent.
    /// </summary>
    /// <param name="result">The non-success BackupResult of a lost attempt.</param>
    /// <returns>The classified failure kind.</returns>
    public BackupFailureKind Classify(BackupResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The transient flag takes precedence, so a flagged result is Transient even when its
        // message is null or empty.
        if (result.IsTransientRetry)
        {
            return BackupFailureKind.Transient;
        }

        // A null message compares as null rather than true, so it falls through to Persistent
        // instead of throwing.
        return result.Message?.Contains("exit code -1", StringComparison.OrdinalIgnoreCase) == true
            ? BackupFailureKind.Transient
            : BackupFailureKind.Persistent;
    }
}
