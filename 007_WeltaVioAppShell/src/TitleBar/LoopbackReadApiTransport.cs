/*
 * Reads device and status data from a local HTTP API that must be at an http origin on host
 * 127.0.0.1. Each read posts a JSON body with a bearer token. The token is fetched once from
 * /api/session and cached. On a 401 the cached token is cleared, a new one is fetched and the
 * request is sent once more. A non-success HTTP status or a body with success=false becomes an
 * exception. The HttpClient is disposed only when this class created it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Shell.TitleBar;

public sealed class LoopbackReadApiTransport : IShellReadApiTransport, IDisposable
{
    public string Origin { get; }

    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    /// <summary>
    /// Cached bearer token: null until EnsureTokenAsync first succeeds, and set back to null by a
    /// 401 so that the next send fetches a new one.
    /// </summary>
    private string? _token;

    public LoopbackReadApiTransport(HttpClient? httpClient = null)
        : this(PortResolver.ResolveAppOrigin(), httpClient)
    {
    }

    public LoopbackReadApiTransport(string origin, HttpClient? httpClient = null)
    {
        if (string.IsNullOrWhiteSpace(origin))
            throw new ArgumentException("Origin must be a non-empty loopback origin.", nameof(origin));

        if (!IsLoopbackHttpOrigin(origin))
            throw new ArgumentException(
                "Shell read-API transport must target the 127.0.0.1 loopback origin; got '" + origin + "'.",
                nameof(origin));

        Origin = origin.TrimEnd('/');
        // A caller-supplied client is left for the caller to dispose.
        _ownsHttp = httpClient is null;
        _http = httpClient ?? new HttpClient();
    }

    public async Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(CancellationToken cancellationToken)
    {
        var response = await PostAsync<GetDevicesRequest, GetDevicesResponse>(
            "/api/devices",
            new GetDevicesRequest(),
            cancellationToken).ConfigureAwait(false);
        // A JSON null body, or a body without a device list, yields an empty list instead of null.
        return response?.Devices ?? (IReadOnlyList<DeviceInfo>)System.Array.Empty<DeviceInfo>();
    }

    // Reads /api/status; its body carries the service version and content root.
    public async Task<ShellServiceIdentity> GetServiceIdentityAsync(CancellationToken cancellationToken)
    {
        var response = await PostAsync<GetStatusRequest, GetStatusResponse>(
            "/api/status",
            new GetStatusRequest(),
            cancellationToken).ConfigureAwait(false);

        // A null body yields an identity whose two fields are both null.
        return new ShellServiceIdentity(response?.ServiceVersion, response?.ServiceContentRoot);
    }

    private async Task<TResponse?> PostAsync<TRequest, TResponse>(
        string endpoint,
        TRequest body,
        CancellationToken cancellationToken)
        where TResponse : ResponseBase
    {
        var response = await SendAsync(endpoint, body, cancellationToken).ConfigureAwait(false);
        // The retry happens only once. A second 401 reaches EnsureSuccessStatusCode and throws
        // HttpRequestException.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            response.Dispose();
            _token = null;
            response = await SendAsync(endpoint, body, cancellationToken).ConfigureAwait(false);
        }

        using (response)
        {
            response.EnsureSuccessStatusCode();
            var envelope = await response.Content.ReadFromJsonAsync<TResponse>(
                JsonOptions, cancellationToken).ConfigureAwait(false);
            // A null envelope is returned to the caller as null. Only an explicit success=false
            // throws, with the error code and message or their placeholders.
            if (envelope is not null && envelope.Success is false)
                throw new InvalidOperationException(
                    $"Read API '{endpoint}' answered success=false (code '{envelope.ErrorCode ?? "none"}'): " +
                    $"{envelope.ErrorMessage ?? "no error message."}");
            return envelope;
        }
    }

    private async Task<HttpResponseMessage> SendAsync<TRequest>(
        string endpoint,
        TRequest body,
        CancellationToken cancellationToken)
    {
        var token = await EnsureTokenAsync(cancellationToken).ConfigureAwait(false);

        // A new HttpRequestMessage is built for every send, because one message instance cannot be
        // sent twice; the 401 retry relies on this.
        var request = new HttpRequestMessage(HttpMethod.Post, Origin + endpoint)
        {
            Content = JsonContent.Create(body, options: JsonOptions),
        };
        try
        {
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            return await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            request.Dispose();
        }
    }

    private async Task<string?> EnsureTokenAsync(CancellationToken cancellationToken)
    {
        // Once a token is cached, no session call is made until a 401 clears it.
        if (!string.IsNullOrEmpty(_token))
            return _token;

        // The session request carries no body and no Authorization header.
        var request = new HttpRequestMessage(HttpMethod.Post, Origin + "/api/session");
        try
        {
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var session = await response.Content.ReadFromJsonAsync<SessionTokenResponse>(
                JsonOptions, cancellationToken).ConfigureAwait(false);
            // A missing or empty token throws rather than caching an unusable value.
            if (string.IsNullOrEmpty(session?.Token))
                throw new InvalidOperationException("Web session bootstrap returned no read token.");
            return _token = session.Token;
        }
        finally
        {
            request.Dispose();
        }
    }

    internal static bool IsLoopbackHttpOrigin(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
            return false;
        return uri.Scheme == Uri.UriSchemeHttp
               && string.Equals(uri.Host, "127.0.0.1", StringComparison.Ordinal);
    }

    public void Dispose()
    {
        if (_ownsHttp)
            _http.Dispose();
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, for both request
    /// bodies and responses.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Body of /api/session, read case-insensitively, so a JSON "token" field fills Token.
    /// </summary>
    private sealed record SessionTokenResponse
    {
        public string? Token { get; init; }
    }
}
