using System.Collections.Concurrent;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.IPC.Events;

namespace WeltaVio.Service.Components;

/// <summary>
/// Runs the server side of the updater's one-shot PRE-SHUTDOWN registration
/// handshake (<see cref="UpdateOrchestrationResult.RestartRegistered"/>).
/// </summary>
/// <remarks>
/// <para>
/// Before an update is applied the service announces it to connected clients
/// with an <see cref="UpdateApplyingEvent"/> (<c>updateApplying</c>), which gives
/// a connected UI the chance to shut its own processes down cleanly before the
/// service is torn down.
/// </para>
/// <para>
/// This class makes that announcement acknowledged instead of fire-and-forget: the
/// broadcast carries a per-apply <c>ApplyId</c>, a connected client replies with
/// <c>UpdateApplyingAck</c> once its own shutdown path has completed, and
/// <see cref="RequestRegistrationAsync"/> returns as soon as the ack arrives — or
/// after a bounded timeout (<see cref="AckTimeout"/>) when no UI is connected or it
/// is wedged. The timeout is what keeps the updater correct in every case: if
/// nobody acknowledges, the updater's plain exit-143 restart remains the fallback.
/// </para>
/// </remarks>
public sealed class RestartRegistrationHandshake
{
    /// <summary>
    /// How long the apply waits for a connected client to acknowledge the announced
    /// restart. Short enough that the apply is never held up perceptibly when no UI
    /// is connected; long enough for a healthy client to finish its own teardown
    /// and call back.
    /// </summary>
    internal static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(2);

    private readonly IStatusBroadcaster _broadcaster;
    private readonly ILogger<RestartRegistrationHandshake> _logger;
    /// <summary>
    /// Keyed by the per-apply id; entries live only for the length of one RequestRegistrationAsync
    /// call, so a late Acknowledge finds nothing and does nothing.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _pending
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Delay used for the acknowledgement timeout. It ends early when the supplied
    /// cancellation token fires, so a shutdown or apply cancellation that arrives
    /// mid-handshake cuts the <see cref="AckTimeout"/> short.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task> DelayAsync { get; set; } = Task.Delay;

    public RestartRegistrationHandshake(
        IStatusBroadcaster broadcaster,
        ILogger<RestartRegistrationHandshake> logger)
    {
        _broadcaster = broadcaster;
        _logger = logger;
    }

    /// <summary>
    /// Records that the client holding broadcast <paramref name="applyId"/> has
    /// finished its pre-enact shutdown. Completes the matching
    /// <see cref="RequestRegistrationAsync"/> wait; an unknown or late id (a timed-
    /// out handshake, or a reconnect/retry arriving after the payload) is a no-op.
    /// </summary>
    public void Acknowledge(string applyId)
    {
        // TryGetValue rather than TryRemove: removal is left to the requester's finally block, so
        // the entry is dropped exactly once whatever the outcome.
        if (!string.IsNullOrEmpty(applyId) && _pending.TryGetValue(applyId, out var waiter))
        {
            // TrySetResult tolerates a duplicate ack for the same id; only the first one completes
            // the wait.
            waiter.TrySetResult(true);
        }
    }

    /// <summary>
    /// Announces the about-to-restart to clients and waits (bounded) for one to
    /// finish its own shutdown path.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> when the restart announcement was acknowledged;
    /// <see langword="false"/> when the announcement could not be sent or on
    /// timeout — the caller then proceeds unregistered and the updater's exit-143
    /// fallback covers the restart.
    /// </returns>
    public async Task<bool> RequestRegistrationAsync(string version, CancellationToken cancellationToken)
    {
        // A fresh id per call means concurrent or repeated applies never complete each other's
        // waits.
        var applyId = Guid.NewGuid().ToString("N");
        // Asynchronous continuations keep the requester's resumption off the thread calling
        // Acknowledge, so a client's ack call is not held up running the apply.
        var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the broadcast goes out, so an ack that arrives while the broadcast is
        // still awaiting is not lost.
        _pending[applyId] = waiter;

        try
        {
            await _broadcaster
                .BroadcastUpdateApplyingAsync(
                    new UpdateApplyingEvent { Version = version, ApplyId = applyId },
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed broadcast must never block the apply — proceed unregistered
            // and let the exit-143 fallback carry the restart.
            _pending.TryRemove(applyId, out _);
            _logger.LogWarning(
                ex,
                "[RestartHandshake] Could not announce the apply — proceeding unregistered");
            return false;
        }

        try
        {
            // Linked so that the caller's cancellation also ends the delay, while Cancel below can
            // stop the timer without cancelling the caller's token.
            using var expiry = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The delay is replaceable so a test can drive the timeout path
            // deterministically instead of waiting on the wall clock.
            var timeout = DelayAsync(AckTimeout, expiry.Token);
            // If the caller's token fires, the delay faults or completes first and the result is
            // false, the same as a timeout, rather than throwing.
            var completed = await Task.WhenAny(waiter.Task, timeout).ConfigureAwait(false) == waiter.Task;
            expiry.Cancel(); // release the losing timer's resources

            if (!completed)
            {
                _logger.LogInformation(
                    "[RestartHandshake] No restart acknowledgement within {Timeout} — applying anyway",
                    AckTimeout);
            }

            return completed;
        }
        finally
        {
            // Removes the entry on both the ack and the timeout path, so the dictionary never
            // grows across applies.
            _pending.TryRemove(applyId, out _);
        }
    }
}
