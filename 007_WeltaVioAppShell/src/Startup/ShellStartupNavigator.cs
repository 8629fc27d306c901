using WeltaVio.App.Shell.TitleBar;
using WeltaVio.Core.Infrastructure;
using Serilog;

namespace WeltaVio.App.Shell.Startup;

/// <summary>
/// Establishes the loopback SPA origin for the WeltaVio Shell WebView.
///
/// Ownership boundary: the Service owns its listener lifecycle.
/// Shell is a pure client — it waits, surfaces a recoverable state, and navigates only
/// once the Service answers, rather than racing Service startup or failing closed.
///
/// Navigating before the Service socket is bound would land on the WebView2
/// connection-refused page. Holding the window and re-probing avoids that.
///
/// This is also the one place the loopback window is made visible: the content is only
/// shown after navigation has committed.
/// </summary>
internal sealed class ShellStartupNavigator : IDisposable
{
    internal const int FastAttempts = 6;
    internal static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Operational copy only.
    /// </summary>
    internal const string WaitingMessage = "Starting WeltaVio…";
    /// <summary>
    /// Retry is automatic. <see cref="RetryNow"/> re-probes immediately.
    /// </summary>
    internal const string FailureMessage =
        "WeltaVio is still waiting for its background service to start.\n\n" +
        "This usually clears on its own. WeltaVio keeps checking, so the app will open " +
        "automatically as soon as the service is ready.";

    private readonly IShellStartupSurface _surface;
    private readonly Func<int, CancellationToken, Task<bool>> _probe;
    private readonly Func<int> _resolvePort;
    private readonly Func<int, string> _buildOrigin;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly ShellServiceVerifier _verifier;
    private readonly CancellationTokenSource _cts = new();
    // Guards every field below. RetryNow runs on the UI thread while RunAsync continues on
    // the continuation of its awaits, so both read and write under this lock.
    private readonly object _gate = new();
    private TaskCompletionSource<bool> _pendingNavigation;
    private TaskCompletionSource<bool> _retryRequested = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private string _appOrigin = string.Empty;
    private int _attempt;
    private bool _succeeded;
    private bool _refused;
    private string _verifiedServiceVersion;
    private bool _disposed;

    internal ShellStartupNavigator(
        IShellStartupSurface surface,
        Func<int, CancellationToken, Task<bool>> probe = null,
        Func<int> resolvePort = null,
        Func<int, string> buildOrigin = null,
        Func<TimeSpan, CancellationToken, Task> delay = null,
        Func<string, CancellationToken, Task<ShellServiceIdentity>> identify = null,
        string shellVersion = null,
        bool? enforceVersionMatch = null)
    {
        ArgumentNullException.ThrowIfNull(surface);

        _surface = surface;
        _probe = probe ?? ((port, token) => ServiceReachabilityProbe.IsServiceListeningAsync(port, token: token));
        _resolvePort = resolvePort ?? PortResolver.LoadPortFromConfig;
        _buildOrigin = buildOrigin ?? PortResolver.BuildAppOrigin;
        _delay = delay ?? Task.Delay;
        _verifier = new ShellServiceVerifier(
            identify ?? DefaultIdentify,
            shellVersion ?? Core.Utilities.DisplayVersion.Format(typeof(ShellStartupNavigator).Assembly),
            enforceVersionMatch ?? EnforceVersionMatch);
    }

    /// <summary>
    /// Production refuses a mismatch.
    /// </summary>
    internal const bool EnforceVersionMatch = true;

    private static async Task<ShellServiceIdentity> DefaultIdentify(string origin, CancellationToken token)
    {
        using var transport = new LoopbackReadApiTransport(origin);
        return await transport.GetServiceIdentityAsync(token).ConfigureAwait(false);
    }

    internal string AppOrigin { get { lock (_gate) return _appOrigin; } }
    internal int Attempts { get { lock (_gate) return _attempt; } }
    internal bool HasSucceeded { get { lock (_gate) return _succeeded; } }
    internal bool HasRefused { get { lock (_gate) return _refused; } }

    /// <summary>
    /// The version once identity is proven; null until then.
    /// </summary>
    internal string VerifiedServiceVersion { get { lock (_gate) return _verifiedServiceVersion; } }

    /// <summary>
    /// Raised only once the service has been verified.
    /// </summary>
    internal event Action<string> ServiceVersionVerified;

    /// <summary>
    /// Returns once navigation reaches the loopback origin, or once the surface has been
    /// told startup cannot proceed. Cancelling via <see cref="Dispose"/> is the only other exit.
    /// </summary>
    internal async Task RunAsync()
    {
        _surface.ShowWaiting();

        while (!_cts.IsCancellationRequested)
        {
            int attempt;
            // Attempts are counted from 1, so the failure text first appears on attempt 6
            // (FastAttempts) and stays on every later miss.
            lock (_gate) attempt = ++_attempt;

            if (await TryNavigateOnceAsync().ConfigureAwait(true))
            {
                lock (_gate) _succeeded = true;
                // Reveal only after navigation has committed.
                _surface.ShowContent();
                Log.Information("[Shell] SPA reached at {AppOrigin} on attempt {Attempt}.", AppOrigin, attempt);
                return;
            }

            // A refusal has already shown the fatal surface; looping would only re-probe a service
            // that cannot become compatible.
            if (HasRefused)
            {
                return;
            }

            // Below FastAttempts the overlay stays on the waiting text; from then on each miss
            // shows the failure copy, yet retries continue every RetryDelay.
            if (attempt >= FastAttempts)
            {
                _surface.ShowFailure(FailureMessage);
            }
            else
            {
                _surface.ShowWaiting();
            }

            // False means the navigator was disposed while waiting; it is the only way out of the
            // loop other than success or refusal.
            if (!await WaitBeforeNextAttemptAsync().ConfigureAwait(true))
            {
                return;
            }
        }
    }

    private async Task<bool> WaitBeforeNextAttemptAsync()
    {
        Task retryRequested;
        lock (_gate) retryRequested = _retryRequested.Task;

        try
        {
            // Either the normal back-off elapses or RetryNow fires, whichever comes first.
            await Task.WhenAny(_delay(RetryDelay, _cts.Token), retryRequested).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return false;
        }

        if (_cts.IsCancellationRequested)
        {
            return false;
        }

        // A completed retry signal is replaced so the next wait blocks again; an incomplete one is
        // kept, so a RetryNow that arrives during the next attempt still cuts that wait short.
        lock (_gate)
        {
            if (_retryRequested.Task.IsCompleted)
            {
                _retryRequested = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        return true;
    }

    private async Task<bool> TryNavigateOnceAsync()
    {
        int port;
        string origin;
        try
        {
            // The port is re-read on every attempt, so a config that changes while waiting is
            // picked up without restarting the Shell.
            port = _resolvePort();
            origin = _buildOrigin(port);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[Shell] Could not resolve the Service port; will retry.");
            return false;
        }

        // Recorded before probing so AppOrigin in logs and failure text shows the port currently
        // being tried.
        lock (_gate) _appOrigin = origin;

        // Probe before navigating. Navigating straight at an unbound port is what
        // produced the connection-refused start.
        if (!await _probe(port, _cts.Token).ConfigureAwait(true))
        {
            Log.Debug("[Shell] Service not listening on port {Port}; holding the waiting overlay.", port);
            return false;
        }

        // A different copy of the Service may already hold the port. Never navigate
        // until it is verified to be the same version.
        if (!await VerifyServiceVersionAsync(origin, port).ConfigureAwait(true))
        {
            return false;
        }

        // RunContinuationsAsynchronously keeps RunAsync's continuation off the thread that calls
        // ReportNavigationCompleted or RetryNow, which may still hold _gate.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Published before Navigate, because the surface may report completion synchronously from
        // inside Navigate.
        lock (_gate) _pendingNavigation = tcs;

        try
        {
            _surface.Navigate(origin);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[Shell] Navigation to {Origin} threw; will retry.", origin);
            lock (_gate) _pendingNavigation = null;
            return false;
        }

        // Dispose also completes the pending source directly; this registration covers
        // cancellation that reaches _cts without that path.
        using var cancel = _cts.Token.Register(() => tcs.TrySetResult(false));
        return await tcs.Task.ConfigureAwait(true);
    }

    /// <summary>
    /// Verify before navigation and wait silently while the port answers something that
    /// is not yet identifiable as a service. Only a refusal is reported to the operator.
    /// </summary>
    private async Task<bool> VerifyServiceVersionAsync(string origin, int port)
    {
        var result = await _verifier.VerifyAsync(origin, port, _cts.Token).ConfigureAwait(true);

        if (result.Outcome == ShellVerificationOutcome.Refused)
        {
            lock (_gate) _refused = true;
            // Refused is set before ShowFatal so a RetryNow raised by the fatal surface already
            // sees HasRefused and does nothing.
            _surface.ShowFatal(result.Message);
            return false;
        }

        if (result.Outcome == ShellVerificationOutcome.NotReady)
        {
            // Nothing has identified a service yet. Keep waiting silently.
            return false;
        }

        lock (_gate) _verifiedServiceVersion = result.ServiceVersion;
        var version = result.ServiceVersion;
        // The event fires only with a non-null version; in unenforced mode a mismatch may attach
        // with no reported version and raises nothing.
        if (version is not null)
        {
            ServiceVersionVerified?.Invoke(version);
        }

        return true;
    }

    internal void ReportNavigationCompleted(bool isSuccess, string webErrorStatus = null)
    {
        TaskCompletionSource<bool> pending;
        lock (_gate)
        {
            pending = _pendingNavigation;
            _pendingNavigation = null;
        }

        // A null pending means a late or duplicate report for a navigation that was already
        // retried, cancelled or completed; it is ignored.
        if (pending is null)
        {
            return;
        }

        if (!isSuccess)
        {
            Log.Warning(
                "[Shell] Navigation to {AppOrigin} failed ({WebErrorStatus}); WeltaVio will retry in {Delay}.",
                AppOrigin,
                webErrorStatus ?? "unknown",
                RetryDelay);
        }

        pending.TrySetResult(isSuccess);
    }

    internal void RetryNow()
    {
        // A refused service can never become compatible by trying again.
        if (HasRefused)
        {
            return;
        }

        lock (_gate)
        {
            // Completing the pending navigation with false ends the current attempt at once; the
            // retry signal then skips the back-off.
            _pendingNavigation?.TrySetResult(false);
            _pendingNavigation = null;
            _retryRequested.TrySetResult(true);
        }

        _surface.ShowWaiting();
    }

    /// <summary>
    /// Idempotent; cancels pending work only once.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _pendingNavigation?.TrySetResult(false);
            _retryRequested.TrySetResult(false);
        }

        // Cancel runs outside the lock because its callbacks complete task sources that may resume
        // code taking _gate.
        _cts.Cancel();
    }
}
