using WeltaVio.Core.Api;
using WeltaVio.Core.Events;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Why a live-update single attempt failed — the reason is surfaced, never fabricated.
/// </summary>
internal enum LiveUpdateFailureKind
{
    /// <summary>No failure.</summary>
    None,

    /// <summary>The hub connection could not be established.</summary>
    StartFailed,

    /// <summary>Connected, but subscribing to an event kind failed.</summary>
    SubscribeFailed,
}

/// <summary>
/// Establishes the live-update subscriptions over one <see cref="IDeviceEventSource"/>:
/// the paired-device roster event (which may legitimately carry an empty roster),
/// per-device utility progress, device state changes and readiness.
/// </summary>
/// <remarks>
/// A failure to connect or subscribe is reported, never crashed — the surrounding
/// surface stays usable on its current device list without the live channel.
/// </remarks>
internal sealed class LiveUpdateConnector
{
    /// <summary>Attempts allowed before giving up — initial try plus retries.</summary>
    internal const int MaxAttempts = 6;
    /// <summary>
    /// With DelayForAttempt, the waits are 200, 400, 600, 800 and 1000 ms after attempts 1 to 5,
    /// about 3 s in total. No wait follows the sixth attempt.
    /// </summary>
    internal static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(200);

    private readonly IDeviceEventSource _events;

    /// <summary>The delay before the next attempt grows with each one already completed.</summary>
    internal static TimeSpan DelayForAttempt(int completedAttempt) => RetryDelay * completedAttempt;
    /// <summary>
    /// The delay is injectable so the wait can be replaced; it defaults to Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    internal LiveUpdateConnector(
        IDeviceEventSource events,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _delay = delay ?? Task.Delay;
    }

    /// <summary>
    /// Tries to start the connection and subscribe, waiting <see cref="DelayForAttempt"/>
    /// — which grows with each attempt, starting at <see cref="RetryDelay"/> — between
    /// failures. A pairing often completes a beat before the target's new certificate has
    /// reached the component server, so the connect can fail once and then succeed; a single
    /// immediate attempt strands the live-update channel on that gap, and it is never retried
    /// on its own. Up to <see cref="MaxAttempts"/> attempts are made.
    /// </summary>
    internal async Task<LiveUpdateOutcome> ConnectAsync(
        Action onRosterChanged,
        Action<DeviceProgressView> onProgress,
        Action<DeviceStateChange> onStateChanged,
        Action<DeviceReadinessView> onReadinessChanged,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(onRosterChanged);
        ArgumentNullException.ThrowIfNull(onProgress);
        ArgumentNullException.ThrowIfNull(onStateChanged);
        ArgumentNullException.ThrowIfNull(onReadinessChanged);

        // This starts as StartFailed, so a connect error before any subscription is reported as a
        // start failure.
        var failureKind = LiveUpdateFailureKind.StartFailed;
        Exception? lastError = null;

        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            IDisposable? roster = null;
            IDisposable? progress = null;
            IDisposable? state = null;
            bool startedOk = false;
            try
            {
                await _events.EnsureStartedAsync(cancellationToken).ConfigureAwait(false);
                // This marks the split between a connect failure and a subscribe failure for the
                // reported kind.
                startedOk = true;

                roster = _events.SubscribeRoster(onRosterChanged);
                progress = _events.SubscribeAllProgress(onProgress);
                state = _events.SubscribeStateChange(onStateChanged);
                // Readiness is the last subscription. Once it returns, all four are handed to the
                // outcome together.
                var readiness = _events.SubscribeReadiness(onReadinessChanged);

                return LiveUpdateOutcome.Success(
                    new LiveUpdateSubscriptions(roster, progress, state, readiness),
                    attempt);
            }
            catch (Exception exception)
            {
                failureKind = startedOk
                    ? LiveUpdateFailureKind.SubscribeFailed
                    : LiveUpdateFailureKind.StartFailed;
                lastError = exception;

                // Partial subscriptions are undone in reverse order, so the next attempt does not
                // register duplicate handlers.
                state?.Dispose();
                progress?.Dispose();
                roster?.Dispose();
            }

            // No delay is spent after the final attempt.
            if (attempt >= MaxAttempts)
            {
                break;
            }

            try
            {
                await _delay(DelayForAttempt(attempt), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait ends retrying. It reports the attempts made so far
                // and the last error instead of throwing.
                return LiveUpdateOutcome.Failure(failureKind, attempt, lastError);
            }
        }

        return LiveUpdateOutcome.Failure(failureKind, MaxAttempts, lastError);
    }
}

/// <summary>
/// The outstanding subscriptions of a successfully connected live-update channel,
/// disposed together on teardown.
/// </summary>
internal sealed class LiveUpdateSubscriptions : IDisposable
{
    private readonly IDisposable[] _subscriptions;

    internal LiveUpdateSubscriptions(params IDisposable[] subscriptions)
    {
        // The array is kept as given; Dispose walks it in that order.
        _subscriptions = subscriptions;
    }

    public void Dispose()
    {
        foreach (var subscription in _subscriptions)
        {
            subscription.Dispose();
        }
    }
}
