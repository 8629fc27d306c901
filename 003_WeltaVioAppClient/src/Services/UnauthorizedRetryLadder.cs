using System.Net;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Re-authenticates and retries a single token-authenticated HTTP exchange on a 401, up to
/// <see cref="MaxUnauthorizedRetries"/> times. Reading <see cref="InMemoryTokenStore.CurrentToken"/> on every attempt lets a concurrent 401
/// handler, on another request, swap in a fresh token that the next attempt then picks
/// up. Shared by <see cref="WebRpcTransport"/> and <see cref="SettingsRpcTransport"/> so a settings read rides the same recovery as a summary request.
/// </summary>
internal sealed class UnauthorizedRetryLadder
{
    /// <summary>
    /// This allows up to 5 sends in total: the first send plus 4 retries. The last 401 response is
    /// returned to the caller as-is.
    /// </summary>
    internal const int MaxUnauthorizedRetries = 4;

    /// <summary>
    /// Interval between re-authentication attempts while the service is still starting.
    /// </summary>
    internal static readonly TimeSpan UnauthorizedRetryDelay = TimeSpan.FromMilliseconds(500);

    private readonly HttpClient _httpClient;
    private readonly InMemoryTokenStore _tokenStore;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    internal UnauthorizedRetryLadder(
        HttpClient httpClient,
        InMemoryTokenStore tokenStore,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        // The delay function can be replaced, so tests can run the retry ladder without real
        // waits.
        _delay = delay ?? Task.Delay;
    }

    /// <summary>Sends the exchange, re-authenticating and re-sending on a 401 until the budget is exhausted.</summary>
    /// <param name="buildRequest">Builds a fresh request each attempt, so a swapped token is picked up on the retry.</param>
    /// <param name="cancellationToken">Caller cancellation.</param>
    /// <returns>The final response; the caller owns disposing a non-success response.</returns>
    internal async Task<HttpResponseMessage> SendAsync(
        Func<HttpRequestMessage> buildRequest,
        CancellationToken cancellationToken)
    {
        for (int attempt = 0; ; attempt++)
        {
            // Each attempt builds a fresh request, because an HttpRequestMessage cannot be sent
            // twice, and the using disposes it after every attempt.
            using var request = buildRequest();
            var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Any status other than 401, including other errors, is returned at once and never
            // retried.
            if (response.StatusCode != HttpStatusCode.Unauthorized || attempt >= MaxUnauthorizedRetries)
            {
                return response;
            }

            // The rejected response is disposed here because the caller never sees it; only the
            // final response belongs to the caller.
            response.Dispose();
            // A failure or cancellation during reauthentication propagates out and ends the ladder
            // with no response.
            await _tokenStore.ReauthenticateAsync(cancellationToken).ConfigureAwait(false);

            // Yield briefly before retrying so the re-authenticated token has time to take effect.
            await _delay(UnauthorizedRetryDelay, cancellationToken).ConfigureAwait(false);
        }
    }
}
