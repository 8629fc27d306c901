using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Interfaces;

namespace WeltaVio.Service.Components;

/// <summary>
/// Applies an arranged update once the ready screen has sat unanswered long
/// enough, as long as the app is not open.
/// </summary>
/// <remarks>
/// One clock per update, not per prompt: re-arming for the same version on
/// the next <see cref="UpdateNotifier"/> dispatch is a no-op, so repeated
/// dispatches cannot keep extending the wait. Cancelling the token passed to
/// <see cref="Arm"/> cancels the clock. The apply re-runs the quiescence
/// gate, so a refused apply is simply re-armed by the coordinator.
/// </remarks>
public sealed class UpdateAutoApplyScheduler
{
    /// <summary>
    /// Same delay the shell promises to the member.
    /// </summary>
    internal static readonly TimeSpan DefaultAutoApplyDelay = TimeSpan.FromMinutes(5);

    private readonly UpdateQuiescenceGate _gate;
    // Deferred: resolved lazily to avoid a circular dependency.
    private readonly Func<UpdateApplyCoordinator> _coordinator;
    private readonly IConfigurationManager _configurationManager;
    private readonly ILogger<UpdateAutoApplyScheduler> _logger;

    public UpdateAutoApplyScheduler(
        UpdateQuiescenceGate gate,
        Func<UpdateApplyCoordinator> coordinator,
        IConfigurationManager configurationManager,
        ILogger<UpdateAutoApplyScheduler> logger)
    {
        _gate = gate;
        _coordinator = coordinator;
        _configurationManager = configurationManager;
        _logger = logger;
    }

    /// <summary>
    /// Delay between the prompt appearing and the automatic apply.
    /// Settable so a test can exercise the real clock without five-minute
    /// waits; production never sets it.
    /// </summary>
    internal TimeSpan AutoApplyDelay { get; set; } = DefaultAutoApplyDelay;

    /// <summary>
    /// The clock primitive. Defaults to <see cref="Task.Delay(TimeSpan, CancellationToken)"/>;
    /// substitutable so a test can drive the delay without a real wait.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task> DelayAsync { get; set; } = Task.Delay;

    private string? _armedVersion;
    private CancellationTokenSource? _armedCancellation;
    private readonly object _armLock = new();

    /// <summary>
    /// The pending arm's own completion. Starts finished, so callers that
    /// never armed can await it unconditionally.
    /// </summary>
    private Task _armed = Task.CompletedTask;

    /// <summary>
    /// Start the clock for <paramref name="version"/> unless it is already
    /// armed. Tokens are linked, so cancellation of the caller's token
    /// cancels a pending apply.
    ///
    /// <para>
    /// <b>Re-arming a different version cancels the pending clock and
    /// restarts it.</b>
    /// </para>
    /// </summary>
    public void Arm(string version, CancellationToken cancellationToken)
    {
        CancellationTokenSource? superseded;
        Task previous;

        lock (_armLock)
        {
            // Same version means the same clock: a repeated dispatch returns early and does not
            // restart the five-minute wait.
            if (string.Equals(_armedVersion, version, StringComparison.Ordinal))
                return;

            // Cancel and SUPERSEDE the old clock, not abandon it: the new
            // clock waits for the old one to finish.
            superseded = _armedCancellation;
            previous = _armed;
            // The old source is cancelled inside the lock, so at most one clock can reach the
            // apply.
            superseded?.Cancel();

            // Linked to the caller's token, so cancelling either the caller or a newer Arm stops
            // this clock.
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _armedCancellation = cancellation;
            _armedVersion = version;
            // Each new clock is chained behind the previous one, so two applies never run at once.
            _armed = SupersedeAsync(previous, superseded, version, cancellation);
        }
    }

    // The superseded clock is awaited before its source is disposed and
    // before the new clock starts.
    private async Task SupersedeAsync(
        Task previous, CancellationTokenSource? superseded,
        string version, CancellationTokenSource cancellation)
    {
        // The old clock catches its own exceptions, so this await only waits for it and does not
        // throw.
        await previous.ConfigureAwait(false);   // faults are owned by the old clock
        superseded?.Dispose();
        // The delay only starts once the old clock has ended, so the new wait is the full
        // AutoApplyDelay.
        await ApplyAfterDeferralAsync(version, cancellation.Token).ConfigureAwait(false);
        lock (_armLock)
        {
            if (ReferenceEquals(_armedCancellation, cancellation))
                _armedVersion = null;
        }
    }

    /// <summary>
    /// Test observer: the clock's own completion.
    /// </summary>
    internal Task WaitForArmedApplyAsync()
    {
        lock (_armLock) return _armed;
    }

    private async Task ApplyAfterDeferralAsync(string version, CancellationToken cancellationToken)
    {
        try
        {
            // A cancelled wait throws OperationCanceledException, which is caught below and means
            // the clock is disarmed.
            await DelayAsync(AutoApplyDelay, cancellationToken).ConfigureAwait(false);

            // The member came back — the app is the better place to listen.
            if (_gate.ShellUptime() is not null)
            {
                _logger.LogInformation(
                    "[UpdateAutoApplyScheduler] Standing down for {Version} — the app is open and owns the prompt",
                    version);
                return;
            }

            // The configuration is read after the wait, so the apply sees the current settings
            // rather than ones from arm time.
            var config = await _configurationManager.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
            var response = await _coordinator().ApplyAsync(version, config, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "[UpdateAutoApplyScheduler] Auto-apply of {Version} with no app running: {Outcome}",
                version, response.Outcome);
        }
        catch (OperationCanceledException)
        {
            // Disarmed — nothing is pending any more.
        }
        catch (Exception ex)
        {
            // Other failures are logged and swallowed, so the task stored in _armed never faults
            // and the next clock can chain on it.
            _logger.LogWarning(ex, "[UpdateAutoApplyScheduler] Auto-apply of {Version} failed", version);
        }
    }
}
