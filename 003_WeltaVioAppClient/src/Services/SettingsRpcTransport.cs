using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Fresh-request POST transport for the settings flows, shared by both host roots'
/// settings wiring. Serializes the request once, reports the HTTP status (never treats a
/// non-2xx as success — the lesson from the prior "claimed save succeeded but was
/// unknown" defect), and returns a failed response object on a non-2xx status rather
/// than throwing raw, matching the contract-service HTTP client's own error shape. Every
/// send rides the shared <see cref="UnauthorizedRetryLadder"/>: a 401 resets the token and
/// replays up to two more times (built-in then jittered backed-off waits) before
/// surfacing. The settings page issues a fresh request per user action (no retained
/// instance), so each send builds its own envelope against live-read auth state.
/// </summary>
internal sealed class SettingsRpcTransport
{
    /// <summary>
    /// Case-insensitive so a camel-cased or Pascal-cased response body binds the same properties.
    /// </summary>
    private static readonly JsonSerializerOptions DeserializeOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly UnauthorizedRetryLadder _ladder;
    private readonly InMemoryTokenStore _tokenStore;
    private readonly Func<string?> _connectionId;

    internal SettingsRpcTransport(
        HttpClient httpClient,
        InMemoryTokenStore tokenStore,
        Func<string?>? connectionId = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _ladder = new UnauthorizedRetryLadder(httpClient, tokenStore, delay);
        _tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        // Without a supplier, no connection-id header is ever sent.
        _connectionId = connectionId ?? (() => null);
    }

    internal async Task<TResponse> SendAsync<TRequest, TResponse>(
        string endpoint, TRequest request, CancellationToken cancellationToken)
        where TRequest : RequestBase
        where TResponse : ResponseBase, new()
    {
        ArgumentNullException.ThrowIfNull(request);
        // Checked before any token work, so bad arguments never cost a token request.
        ArgumentException.ThrowIfNullOrEmpty(endpoint);

        // Acquire a token before the first attempt, as the contract-service transport
        // does — the ladder's own replay then reuses the same token.
        await _tokenStore.EnsureTokenAsync(cancellationToken).ConfigureAwait(false);

        // A factory rather than one message, because an HttpRequestMessage cannot be sent twice.
        // Each replay gets a new request built from the current token.
        using var httpResponse = await _ladder.SendAsync(
            () => BuildRequest(endpoint, request), cancellationToken).ConfigureAwait(false);

        // Report the status honestly rather than attempting envelope deserialization:
        // the service's Helper.FormatSettingsResponse renders status 400 ({Success:false,...})
        // and 500 (plain text {ex.Message}, NOT a settings response envelope) as non-2xx,
        // so reading the body here would either throw on a 200-shaped envelope with no
        // failure surfaced, or mis-parse a 500's plain-text body as a success. The caller
        // owns body shaping for the non-2xx cases; the status line is the stable addressing
        // unit (implementation-guide "Implementation-surface contract evidence").
        if (!httpResponse.IsSuccessStatusCode)
        {
            // ErrorCode is the HttpStatusCode name, such as "Unauthorized" for 401 or
            // "InternalServerError" for 500. An unnamed code prints as its number.
            var failure = new TResponse
            {
                Success = false,
                ErrorCode = httpResponse.StatusCode.ToString(),
                ErrorMessage = "HTTP request failed: " + httpResponse.ReasonPhrase,
            };
            return failure;
        }

        var body = await httpResponse.Content.ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false);
        // Only success responses reach this point, so the body is expected to be the typed
        // envelope.
        var typed = JsonSerializer.Deserialize<TResponse>(body, DeserializeOptions);
        // A body of the literal JSON null deserializes to null and is treated as unreadable.
        // Malformed JSON throws JsonException instead.
        if (typed is null)
        {
            throw new InvalidOperationException(
                "Failed to deserialize " + endpoint + " response.");
        }

        return typed;
    }

    /// <summary>
    /// Builds one attempt's request: a fresh envelope serialized then (reading auth state
    /// at build time), so a 401 replay picks up a freshly acquired token.
    /// </summary>
    private HttpRequestMessage BuildRequest<TRequest>(string endpoint, TRequest request)
        where TRequest : RequestBase
    {
        var httpRequest = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(request, typeof(TRequest)),
        };

        // Read at build time, so a 401 replay carries whatever token the ladder acquired after
        // resetting.
        var token = _tokenStore.CurrentToken;
        if (!string.IsNullOrWhiteSpace(token))
        {
            // No usable token means the request goes without an Authorization header rather than
            // with an empty one.
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        var connectionId = _connectionId();
        if (!string.IsNullOrWhiteSpace(connectionId))
        {
            // Added only when a non-blank id exists, tying the request to the caller's hub
            // connection.
            httpRequest.Headers.Add("X-Connection-Id", connectionId);
        }

        return httpRequest;
    }
}
