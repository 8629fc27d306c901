using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Api;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>
/// Sends one REDACT RPC over HTTP and returns the typed response, routed through
/// <see cref="UnauthorizedRetryLadder"/>.
/// <para>
/// The ladder owns the 401 handling and retry. This class only builds each attempt's request — bearer
/// header from the token store, <c>X-Device-Udid</c> from <see cref="IActiveDeviceProvider"/> — and
/// decodes the responses.
/// </para>
/// </summary>
internal sealed class RedactionRpcTransport
{
    // Case-insensitive so both camelCase and PascalCase property names bind.
    private static readonly JsonSerializerOptions DeserializeOptions =
        new() { PropertyNameCaseInsensitive = true };

    private readonly UnauthorizedRetryLadder _ladder;
    private readonly InMemoryTokenStore _tokenStore;
    private readonly IActiveDeviceProvider _activeDevice;

    internal RedactionRpcTransport(
        HttpClient httpClient,
        InMemoryTokenStore tokenStore,
        IActiveDeviceProvider activeDevice,
        Func<TimeSpan, CancellationToken, Task>? delay = null
    )
    {
        // The ladder is built before the null checks. A null tokenStore therefore reaches the
        // ladder's constructor first.
        _ladder = new UnauthorizedRetryLadder(httpClient, tokenStore, delay);
        _tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        _activeDevice = activeDevice ?? throw new ArgumentNullException(nameof(activeDevice));
    }

    /// <summary>POSTs <paramref name="request"/> to <paramref name="endpoint"/> and decodes the response.</summary>
    internal async Task<TResponse> SendAsync<TRequest, TResponse>(
        string endpoint, TRequest request, CancellationToken cancellationToken
    )
        where TRequest : RequestBase
        where TResponse : ResponseBase, new()
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrEmpty(endpoint);

        // Prime the token BEFORE the ladder captures its attempt-1 token snapshot, so the first
        // attempt is not sent unauthenticated.
        await _tokenStore.EnsureTokenAsync(cancellationToken).ConfigureAwait(false);

        // A factory is passed, not a single request, because an HttpRequestMessage cannot be sent
        // twice. Each retry gets a new message carrying the token that is current at that moment.
        using var httpResponse = await _ladder.SendAsync(
            () => BuildRequest(endpoint, request),
            cancellationToken).ConfigureAwait(false);

        // Only the status code and reason phrase come back. The response body of a failed request
        // is never read.
        if (!httpResponse.IsSuccessStatusCode)
        {
            // A non-success status surfaces as a structured Success=false response.
            return new TResponse
            {
                Success = false,
                ErrorCode = httpResponse.StatusCode.ToString(),
                ErrorMessage = "HTTP request failed: " + httpResponse.ReasonPhrase,
            };
        }

        var json = await httpResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // A JSON body of the literal null deserializes to null and becomes an exception. Malformed
        // JSON throws JsonException.
        return JsonSerializer.Deserialize<TResponse>(json, DeserializeOptions)
            ?? throw new InvalidOperationException($"Failed to deserialize {endpoint} response.");
    }

    private HttpRequestMessage BuildRequest<TRequest>(string endpoint, TRequest request)
        where TRequest : RequestBase
    {
        var httpRequest = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(request, typeof(TRequest)),
        };

        // The token is read on each build, not captured once, so a retry after a refresh sends the
        // new token. If the token is blank, the Authorization header is left off.
        var token = _tokenStore.CurrentToken;
        if (!string.IsNullOrWhiteSpace(token))
        {
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        httpRequest.Headers.Add("X-Client", "webapp");

        // The device header is sent only to endpoints that need device context. If no device is
        // active, the header is left off and the request still goes out.
        if (ApiEndpoints.RequiresDeviceContext(endpoint))
        {
            var deviceUdid = _activeDevice.CurrentUdid;
            if (!string.IsNullOrWhiteSpace(deviceUdid))
            {
                httpRequest.Headers.Add("X-Device-Udid", deviceUdid);
            }
        }

        return httpRequest;
    }
}
