using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Session token management for a circuit: holds an in-memory copy of the access token
/// and re-issues it via <c>/api/session</c> when needed.
/// </summary>
internal sealed class InMemoryTokenStore
{
    /// <summary>
    /// Bootstrap-token placeholder value; it never replaces a stored token.
    /// </summary>
    internal const string BootstrapTokenPlaceholder = "__WELTAVIO_BOOTSTRAP_TOKEN__";

    private readonly HttpClient _httpClient;
    private string? _token;
    private readonly object _gate = new();

    /// <summary>
    /// The client must be the one pointed at the host, because the reissue call goes through it.
    /// </summary>
    internal InMemoryTokenStore(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    internal string? CurrentToken
    {
        get { lock (_gate) { return _token; } }
    }

    /// <summary>
    /// Blank and placeholder values leave any existing token untouched, and a real value always
    /// overwrites it.
    /// </summary>
    internal void Initialize(string? bootstrapToken)
    {
        // A real token always overwrites; blanks and the placeholder never replace a live token.
        if (string.IsNullOrWhiteSpace(bootstrapToken)
            || string.Equals(bootstrapToken, BootstrapTokenPlaceholder, StringComparison.Ordinal))
        {
            return;
        }

        lock (_gate) { _token = bootstrapToken; }
    }

    internal async Task<string> EnsureTokenAsync(CancellationToken cancellationToken)
    {
        // The lock is held only while reading, so two callers that both see an empty token can
        // both call ReauthenticateAsync.
        var cached = CurrentToken;
        return !string.IsNullOrWhiteSpace(cached)
            ? cached
            : await ReauthenticateAsync(cancellationToken).ConfigureAwait(false);
    }

    internal async Task<string> ReauthenticateAsync(CancellationToken cancellationToken)
    {
        // Concurrent callers share one /api/session request through the single-flight helper, so a
        // burst of 401s does not issue a request per caller.
        var json = await WebSessionSingleFlight.ReissueJsonAsync(_httpClient, cancellationToken).ConfigureAwait(false);

        var response = JsonSerializer.Deserialize<WebSessionResponse>(json, SessionSerializerOptions);
        // Throwing here leaves the previous token in place, so a bad response never clears a token
        // that may still work.
        if (response is null || string.IsNullOrWhiteSpace(response.Token))
        {
            throw new InvalidOperationException("The /api/session response did not contain a token.");
        }

        lock (_gate)
        {
            _token = response.Token;
        }

        return response.Token;
    }

    /// <summary>
    /// Case-insensitive matching also accepts "Token" or "TOKEN" alongside the explicit lowercase
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions SessionSerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Shape of the <c>/api/session</c> response — <c>{ "token", "scheme" }</c>.
    /// </summary>
    private sealed class WebSessionResponse
    {
        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("scheme")]
        public string? Scheme { get; set; }
    }
}
