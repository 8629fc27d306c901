using System.Net.Http.Json;
using System.Text.Json;
using WeltaVio.Core.Api;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Envelope resilience for the gateway's per-device REST surface. Requests
/// ride the shared <see cref="UnauthorizedRetryLadder"/>, which re-mints
/// through <see cref="InMemoryTokenStore"/>. A fresh request carrying the
/// whole envelope is built for every attempt. The device request types are
/// <see cref="RequestBase"/>-derived.
/// </summary>
internal sealed class DeviceRpcTransport
{
    private static readonly JsonSerializerOptions DeserializeOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly UnauthorizedRetryLadder _ladder;
    private readonly InMemoryTokenStore _tokenStore;
    private readonly IActiveDeviceProvider _activeDevice;

    /// <param name="delay">
    /// Test seam forwarded to <see cref="UnauthorizedRetryLadder"/>: a
    /// stand-in delay keeps ladder tests wall-clock-fast.
    /// </param>
    internal DeviceRpcTransport(
        HttpClient httpClient,
        InMemoryTokenStore tokenStore,
        IActiveDeviceProvider activeDevice,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // The ladder is built before the null checks below, so a null token store reaches its
        // constructor first.
        _ladder = new UnauthorizedRetryLadder(httpClient, tokenStore, delay);
        _tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        _activeDevice = activeDevice ?? throw new ArgumentNullException(nameof(activeDevice));
    }

    /// <summary>
    /// Sends a typed request to a per-device endpoint. A success body is
    /// deserialized into the typed response. A failure status is parsed out of
    /// the <see cref="ResponseBase"/> error envelope into a typed failure. The
    /// bearer is stamped when each attempt's request is built, after
    /// <see cref="InMemoryTokenStore.EnsureTokenAsync"/> has completed.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// A success body deserialized to <see langword="null"/>.
    /// </exception>
    internal async Task<TResponse> SendAsync<TRequest, TResponse>(
        string endpoint,
        TRequest request,
        CancellationToken cancellationToken)
        where TRequest : RequestBase
        where TResponse : ResponseBase, new()
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrEmpty(endpoint);

        // A token is ensured before the first attempt, so the first request is normally built with
        // a bearer and not an anonymous 401 round trip.
        await _tokenStore.EnsureTokenAsync(cancellationToken).ConfigureAwait(false);

        using var httpResponse = await _ladder.SendAsync(
            () => BuildRequest(endpoint, request),
            cancellationToken).ConfigureAwait(false);

        // A non-success status is read as the error envelope, which yields the
        // typed failure response.
        if (!httpResponse.IsSuccessStatusCode)
        {
            // The status name and reason phrase are passed as the fallback code and message for a
            // body that is not a readable envelope.
            return WeltaVio.Core.Api.ErrorEnvelopeReader.ReadFailure<TResponse>(
                await httpResponse.Content.ReadAsStringAsync(cancellationToken)
                    .ConfigureAwait(false),
                httpResponse.StatusCode.ToString(),
                "HTTP request failed: " + httpResponse.ReasonPhrase,
                DeserializeOptions);
        }

        // A body of the JSON literal null deserializes to null and triggers the exception below.
        // Malformed JSON throws JsonException instead.
        var response = JsonSerializer.Deserialize<TResponse>(
            await httpResponse.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false),
            DeserializeOptions);
        return response ?? throw new InvalidOperationException("Failed to deserialize " + endpoint + " response.");
    }

    /// <summary>
    /// Builds a fresh POST per attempt. An <see cref="HttpRequestMessage"/> is
    /// single-send, and a retry must carry the whole envelope again.
    /// </summary>
    private HttpRequestMessage BuildRequest<TRequest>(string endpoint, TRequest request)
        where TRequest : RequestBase
    {
        var httpRequest = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(request),
        };

        // Read per build, so a retry after the ladder re-mints picks up the new token. A blank
        // token sends the request without an Authorization header.
        var token = _tokenStore.CurrentToken;
        if (!string.IsNullOrWhiteSpace(token))
        {
            httpRequest.Headers.Authorization = new("Bearer", token);
        }

        httpRequest.Headers.Add("X-Client", "webapp");

        // Endpoints that need a device context carry the active device's UDID.
        if (ApiEndpoints.RequiresDeviceContext(endpoint))
        {
            // The active device is also read per attempt. With no active UDID the header is
            // omitted and the request is sent anyway.
            var udid = _activeDevice.CurrentUdid;
            if (!string.IsNullOrWhiteSpace(udid))
            {
                httpRequest.Headers.Add("X-Device-Udid", udid);
            }
        }

        return httpRequest;
    }
}
