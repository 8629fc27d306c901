using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Services.Export;

/// <summary>
/// Runtime transport for the export RPC — the one place <see cref="HttpExportClient"/> talks to
/// the export HTTP surface.
///
///  - <see cref="UnauthorizedRetryLadder"/> — the shared bearer-retry ladder that sends each request
///    and rebuilds it on a retry.
///  - <see cref="InMemoryTokenStore"/> — the session token, refreshed via <c>EnsureTokenAsync</c>
///    before each request and sent as <c>Authorization: Bearer</c>.
///  - <see cref="IActiveDeviceProvider"/> — the device UDID, sent as <c>X-Device-Udid</c> to the
///    endpoints that need a device context.
/// </summary>
internal sealed class ExportRpcTransport
{
    /// <summary>
    /// Case-insensitive names, so camelCase JSON from the server binds to the PascalCase
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions DeserializeOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly UnauthorizedRetryLadder _ladder;
    private readonly InMemoryTokenStore _tokenStore;
    private readonly IActiveDeviceProvider _activeDevice;

    internal ExportRpcTransport(
        HttpClient httpClient,
        InMemoryTokenStore tokenStore,
        IActiveDeviceProvider activeDevice,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _ladder = new UnauthorizedRetryLadder(httpClient, tokenStore, delay);
        // The ladder is constructed first and receives tokenStore before this null check runs.
        _tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        _activeDevice = activeDevice ?? throw new ArgumentNullException(nameof(activeDevice));
    }

    /// <summary>POST to an export endpoint with the bearer + device headers.</summary>
    internal async Task<TResponse> PostAsync<TResponse>(string endpoint, object body, CancellationToken ct)
        where TResponse : ExportResponseBase, new()
    {
        // Ensures a token exists before the first send; a retry after a rejection is left to the
        // ladder.
        await _tokenStore.EnsureTokenAsync(ct).ConfigureAwait(false);

        using var httpResponse = await _ladder
            .SendAsync(() => BuildRequest(HttpMethod.Post, endpoint, JsonContent.Create(body, body.GetType())), ct)
            .ConfigureAwait(false);
        if (!httpResponse.IsSuccessStatusCode)
        {
            // An HTTP failure does not throw; it comes back as an envelope with Success false and
            // no error code.
            return new TResponse { Success = false };
        }

        var payload = await httpResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The result is asserted non-null; a body of "null" would yield null despite the
        // assertion.
        return JsonSerializer.Deserialize<TResponse>(payload, DeserializeOptions)!;
    }

    /// <summary>GET to an export endpoint with the bearer + device headers.</summary>
    internal async Task<TResponse> GetAsync<TResponse>(string url, CancellationToken ct)
        where TResponse : ExportResponseBase, new()
    {
        await _tokenStore.EnsureTokenAsync(ct).ConfigureAwait(false);

        using var httpResponse = await _ladder
            .SendAsync(() => BuildRequest(HttpMethod.Get, url, content: null), ct)
            .ConfigureAwait(false);
        if (!httpResponse.IsSuccessStatusCode)
        {
            return new TResponse { Success = false };
        }

        var payload = await httpResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<TResponse>(payload, DeserializeOptions)!;
    }

    /// <summary>
    /// The attachment media URL built from the current token and device UDID.
    /// </summary>
    internal string BuildAttachmentUrl(string attachmentId) =>
        BrowserMediaUrl.ForAttachment(attachmentId, _tokenStore.CurrentToken, _activeDevice.CurrentUdid);

    /// <summary>GET raw bytes (the attachment archive zip) with the bearer + device headers.</summary>
    internal async Task<byte[]> GetBytesAsync(string url, CancellationToken ct)
    {
        await _tokenStore.EnsureTokenAsync(ct).ConfigureAwait(false);

        using var httpResponse = await _ladder
            .SendAsync(() => BuildRequest(HttpMethod.Get, url, content: null), ct)
            .ConfigureAwait(false);
        // Unlike the JSON calls, this one throws HttpRequestException on a non-success status.
        httpResponse.EnsureSuccessStatusCode();
        return await httpResponse.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    private HttpRequestMessage BuildRequest(HttpMethod method, string endpoint, HttpContent? content)
    {
        var request = new HttpRequestMessage(method, endpoint)
        {
            Content = content,
        };

        // Headers are attached for each built request, so a retry picks up the current token.
        AttachHeaders(request, endpoint);
        return request;
    }

    private void AttachHeaders(HttpRequestMessage request, string endpoint)
    {
        var token = _tokenStore.CurrentToken;

        // With no token, the request goes out unauthenticated rather than with an empty Bearer
        // header.
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        // Every export request identifies itself as the web client; only the device-bearing export
        // endpoints additionally forward the device UDID.
        request.Headers.Add("X-Client", "webapp");

        // The endpoint string decides whether a device context is sent; the UDID goes only to
        // endpoints that require one.
        if (!WeltaVio.Core.Api.ApiEndpoints.RequiresDeviceContext(endpoint))
        {
            return;
        }

        var udid = _activeDevice.CurrentUdid;
        if (!string.IsNullOrWhiteSpace(udid))
        {
            request.Headers.Add("X-Device-Udid", udid);
        }
    }
}
