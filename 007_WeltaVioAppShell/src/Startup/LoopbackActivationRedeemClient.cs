/*
 * Redeems an activation token by POSTing it to the redeem endpoint of an origin resolved afresh on
 * each call, with a bearer session token. The session token is fetched from the session endpoint
 * on first use and cached in _token. If the redeem call gets a 401, the cached token is cleared
 * and the call is repeated once with a fresh session. Non-2xx statuses and failed session
 * bootstraps throw, and a parsed body is turned into a RedeemOutcome.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.IPC.Messages.Requests;

namespace WeltaVio.App.Shell.Startup;

/// <summary>
/// Redeems an activation token against the Service's loopback license endpoint, authenticating
/// with a bearer session token. Base address follows
/// <see cref="PortResolver.ResolveAppOrigin"/>, so settings changes apply on the next redemption.
/// </summary>
internal sealed class LoopbackActivationRedeemClient : IActivationRedeemClient, IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly Func<string> _resolveOrigin;
    /// <summary>
    /// Cached session token: null until the first bootstrap, and reset to null after a 401 so the
    /// next post fetches a new one.
    /// </summary>
    private string? _token;

    internal LoopbackActivationRedeemClient(
        Func<string>? resolveOrigin = null,
        HttpClient? httpClient = null)
    {
        _resolveOrigin = resolveOrigin ?? PortResolver.ResolveAppOrigin;
        // Only an HttpClient created here is owned, so Dispose leaves a caller-supplied client
        // open.
        _ownsHttp = httpClient is null;
        _http = httpClient ?? new HttpClient();
    }

    public async Task<RedeemOutcome> RedeemAsync(string token, CancellationToken cancellationToken)
    {
        var origin = _resolveOrigin().TrimEnd('/');
        var response = await PostRedeemAsync(origin, token, cancellationToken).ConfigureAwait(false);

        // A 401 means the cached session token was rejected. The first response is disposed and
        // the token cleared so the retry bootstraps a new one. A second 401 reaches
        // EnsureSuccessStatusCode and throws.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            response.Dispose();
            _token = null;
            response = await PostRedeemAsync(origin, token, cancellationToken).ConfigureAwait(false);
        }

        using (response)
        {
            // Any non-2xx status throws here instead of becoming a RedeemOutcome.
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadFromJsonAsync<RedeemLicenseResponse>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // A JSON body of null yields a failure with no error code.
            return body is null
                ? new RedeemOutcome(false, null, "Activation returned no response.")
                : new RedeemOutcome(body.Success, body.ErrorCode, body.ErrorMessage);
        }
    }

    private async Task<HttpResponseMessage> PostRedeemAsync(string origin, string token, CancellationToken ct)
    {
        var sessionToken = await EnsureSessionTokenAsync(origin, ct).ConfigureAwait(false);
        // The request is disposed when this method returns, but the response is handed to the
        // caller, who must dispose it.
        using var request = new HttpRequestMessage(HttpMethod.Post, origin + "/api/license/redeem")
        {
            Content = JsonContent.Create(new RedeemLicenseRequest { Token = token }, options: JsonOptions),
        };
        request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {sessionToken}");
        return await _http.SendAsync(request, ct).ConfigureAwait(false);
    }

    private async Task<string> EnsureSessionTokenAsync(string origin, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(_token))
        {
            return _token!;
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, origin + "/api/session");
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // A failed bootstrap throws, and so does a body with no token, so no redeem post is sent
        // without a session token.
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<SessionTokenResponse>(JsonOptions, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(body?.Token))
        {
            throw new InvalidOperationException("Web session bootstrap returned no token.");
        }

        _token = body.Token;
        return _token;
    }

    public void Dispose()
    {
        if (_ownsHttp)
        {
            _http.Dispose();
        }
    }

    private sealed record SessionTokenResponse
    {
        public string? Token { get; init; }
    }
}
