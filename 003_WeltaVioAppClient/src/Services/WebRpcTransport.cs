/*
 * Sends typed requests as JSON POSTs and turns the HTTP responses back into typed response
 * objects. SendAsync gives the retry ladder a factory rather than a finished message, so the
 * ladder can build a new message, reading the token again, whenever it sends. A non-success status
 * becomes a failure response produced by ErrorEnvelopeReader from the error body, the status name
 * and the reason phrase. A success body is deserialized case-insensitively.
 */
using System.Net.Http.Json;
using System.Text.Json;

using WeltaVio.Core.Api;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Thin JSON HTTP transport for the browser flavor. Carries the bearer token,
/// client marker and device context; 401 handling is delegated to
/// <see cref="UnauthorizedRetryLadder"/>.
/// </summary>
internal sealed class WebRpcTransport
{
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON names bind to the PascalCase properties of the
    /// response types.
    /// </summary>
    private static readonly JsonSerializerOptions DeserializeOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly UnauthorizedRetryLadder _ladder;
    private readonly InMemoryTokenStore _tokenStore;
    private readonly IActiveDeviceProvider _activeDevice;

    internal WebRpcTransport(
        HttpClient httpClient,
        InMemoryTokenStore tokenStore,
        IActiveDeviceProvider activeDevice,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _ladder = new UnauthorizedRetryLadder(httpClient, tokenStore, delay);
        _tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        _activeDevice = activeDevice ?? throw new ArgumentNullException(nameof(activeDevice));
    }

    internal async Task<TResponse> SendAsync<TRequest, TResponse>(
        string endpoint,
        TRequest request,
        CancellationToken cancellationToken)
        where TRequest : RequestBase
        where TResponse : ResponseBase, new()
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrEmpty(endpoint);

        // The response is disposed when the method returns, so both body reads below must finish
        // before that.
        using var httpResponse = await _ladder.SendAsync(
            () => BuildRequest(endpoint, request),
            cancellationToken).ConfigureAwait(false);

        if (!httpResponse.IsSuccessStatusCode)
        {
            var errorJson = await httpResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return ErrorEnvelopeReader.ReadFailure<TResponse>(
                errorJson,
                httpResponse.StatusCode.ToString(),
                $"HTTP request failed: {httpResponse.ReasonPhrase}",
                DeserializeOptions);
        }

        var json = await httpResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var deserialized = JsonSerializer.Deserialize<TResponse>(json, DeserializeOptions);
        // A body that is the JSON literal null deserializes to null and is reported here with the
        // endpoint name; malformed JSON throws from the deserializer instead.
        return deserialized
            ?? throw new InvalidOperationException($"Failed to deserialize {endpoint} response.");
    }

    private HttpRequestMessage BuildRequest<TRequest>(string endpoint, TRequest request)
        where TRequest : RequestBase
    {
        var message = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(request),
        };

        var token = _tokenStore.CurrentToken;
        // A null, empty or whitespace token leaves out the Authorization header entirely rather
        // than sending an empty bearer value.
        if (!string.IsNullOrWhiteSpace(token))
        {
            message.Headers.Authorization = new("Bearer", token);
        }

        // Browser apps always declare themselves.
        message.Headers.Add("X-Client", "webapp");

        // The device header is added only for endpoints that ApiEndpoints marks as needing device
        // context, and only when an active device is set; otherwise the request goes out without
        // it.
        if (ApiEndpoints.RequiresDeviceContext(endpoint))
        {
            var activeDevice = _activeDevice.CurrentUdid;
            if (!string.IsNullOrWhiteSpace(activeDevice))
            {
                message.Headers.Add("X-Device-Udid", activeDevice);
            }
        }

        return message;
    }

}
