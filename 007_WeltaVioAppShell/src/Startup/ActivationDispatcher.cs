using WeltaVio.Core.Licensing;

namespace WeltaVio.App.Shell.Startup;

/// <summary>
/// Validates an activation deep link, redeems it once, and buffers it until the runtime
/// is ready. Redemption is idempotent: a token already redeemed in this session is a no-op,
/// and <c>REDEMPTION_FAILED</c> is not reported as a failure when the app is already Pro.
/// </summary>
internal sealed class ActivationDispatcher
{
    internal const string AlreadyRedeemedCode = "REDEMPTION_FAILED";

    private readonly IActivationRedeemClient _client;
    /// <summary>
    /// Ordinal comparison: tokens that differ only by case are treated as distinct redemptions.
    /// </summary>
    private readonly HashSet<string> _redeemed = new(StringComparer.Ordinal);
    /// <summary>
    /// Serialises redemptions so two dispatches of the same token cannot both reach the client
    /// before either is recorded.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Func<bool> _isServiceReady;
    private readonly Func<bool> _isAlreadyPro;
    private readonly Action<string> _reportFailure;
    private readonly Action<ActivationUriError> _reportRejected;
    private readonly string _expectedScheme;
    private string? _pendingToken;

    internal ActivationDispatcher(
        IActivationRedeemClient client,
        string expectedScheme,
        Func<bool> isServiceReady,
        Action<string> reportFailure,
        Func<bool>? isAlreadyPro = null,
        Action<ActivationUriError>? reportRejected = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _expectedScheme = expectedScheme;
        _isServiceReady = isServiceReady;
        _reportFailure = reportFailure;
        // Without a Pro check, an already-redeemed code is always reported as a failure.
        _isAlreadyPro = isAlreadyPro ?? (() => false);
        _reportRejected = reportRejected ?? (_ => { });
    }

    /// <summary>True while a validated token is buffered awaiting a ready runtime.</summary>
    internal bool HasPendingActivation => _pendingToken is not null;

    /// <summary>
    /// Acts on one activation URI: validates it, then redeems it immediately when the runtime is
    /// ready or buffers it for <see cref="FlushPendingAsync"/>.
    /// </summary>
    internal async Task DispatchAsync(string activationUri, CancellationToken cancellationToken = default)
    {
        if (!ActivationUri.TryParse(activationUri, _expectedScheme, out var token, out var rejection))
        {
            _reportRejected(rejection);
            return;
        }

        if (!_isServiceReady())
        {
            // Only one token is buffered; a second dispatch before the runtime is ready overwrites
            // the first.
            _pendingToken = token;
            return;
        }

        await RedeemOnceAsync(token, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Redeems the buffered activation once the runtime reports ready; a no-op when none is pending.</summary>
    internal async Task FlushPendingAsync(CancellationToken cancellationToken = default)
    {
        var token = _pendingToken;
        if (token is null)
        {
            return;
        }

        // Cleared before redeeming, so a failed or cancelled redemption is not retried by a later
        // flush.
        _pendingToken = null;
        await RedeemOnceAsync(token, cancellationToken).ConfigureAwait(false);
    }

    private async Task RedeemOnceAsync(string token, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked inside the gate so a concurrent caller sees the token recorded by the one
            // ahead of it.
            if (_redeemed.Contains(token))
            {
                return;
            }

            RedeemOutcome outcome;
            try
            {
                outcome = await _client.RedeemAsync(token, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _reportFailure(exception.Message);
                return;
            }

            // Recorded once the service answered, success or not, so a rejected token is never
            // sent twice in this session.
            _redeemed.Add(token);

            if (outcome.Success)
            {
                return;
            }

            // Both must hold: the already-redeemed code alone still reports a failure unless the
            // app is Pro.
            if (string.Equals(outcome.ErrorCode, AlreadyRedeemedCode, StringComparison.Ordinal) && _isAlreadyPro())
            {
                return;
            }

            _reportFailure(outcome.ErrorMessage ?? "Activation could not be completed.");
        }
        finally
        {
            _gate.Release();
        }
    }
}
