using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WeltaVio.Core.Api;
using WeltaVio.Service.Auth;

namespace WeltaVio.Service.Authentication;

/// <summary>
/// Authenticates loopback callers by their Bearer token and stamps a scope claim telling whether the
/// caller presented the full-scope god token or the scoped web token.
/// </summary>
/// <remarks>
/// <para>The token is treated as proof of possession only — it identifies "something that holds the
/// secret," never an end user.</para>
///
/// <para><b>Role discrimination is validation-first.</b> Each request's Bearer token is validated
/// by constant-time comparison against the god token and, iff that fails, the current scoped web
/// token. A caller that cannot produce either value is rejected before any scope is resolved.</para>
/// </remarks>
public class BearerTokenAuthHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    /// <summary>
    /// Claim type under which the validation-derived scope is carried.
    /// </summary>
    public const string TokenScopeClaimType = "token_scope";

    /// <summary>Scope value for the god token.</summary>
    public const string ScopeFull = "full";

    /// <summary>Scope value for the scoped web token.</summary>
    public const string ScopeWeb = "web";

    /// <summary>
    /// The full-scope token never changes after construction.
    /// </summary>
    private readonly string _expectedToken;
    /// <summary>
    /// When null, only the full-scope token authenticates and ScopeWeb is never issued.
    /// </summary>
    private readonly ScopedWebTokenManager? _webTokenManager;

    /// <summary>
    /// Holder for the local API token injected into the handler.
    /// </summary>
    public class TokenHolder
    {
        /// <summary>The current local API token.</summary>
        public string Token { get; }

        public TokenHolder(string token)
        {
            Token = token ?? throw new ArgumentNullException(nameof(token));
        }
    }

    public BearerTokenAuthHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        TokenHolder tokenHolder,
        ScopedWebTokenManager webTokenManager)
        : base(options, logger, encoder)
    {
        _expectedToken = tokenHolder?.Token ?? throw new ArgumentNullException(nameof(tokenHolder));
        _webTokenManager = webTokenManager ?? throw new ArgumentNullException(nameof(webTokenManager));
    }

    /// <summary>
    /// Legacy string-only constructor retained for any caller (e.g. tests) that already
    /// holds a known token at construction time.
    /// </summary>
    public BearerTokenAuthHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        string expectedToken)
        : base(options, logger, encoder)
    {
        _expectedToken = expectedToken ?? throw new ArgumentNullException(nameof(expectedToken));
        _webTokenManager = null;
    }

    /// <summary>
    /// Constructor that also accepts the scoped web-app passkey manager. The scoped web token is checked
    /// in constant time as a second validation, only after the god token fails, and a match resolves to
    /// the web scope.
    /// </summary>
    public BearerTokenAuthHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        string expectedToken,
        ScopedWebTokenManager webTokenManager)
        : base(options, logger, encoder)
    {
        _expectedToken = expectedToken ?? throw new ArgumentNullException(nameof(expectedToken));
        _webTokenManager = webTokenManager ?? throw new ArgumentNullException(nameof(webTokenManager));
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var (token, failure) = ExtractToken();
        if (failure is not null)
        {
            return Task.FromResult(AuthenticateResult.Fail(failure));
        }

        // Validation first: both checks run before any ticket is produced. The god token is compared
        // first; iff it fails, the scoped web token is compared. The scope is stamped only from which
        // token validated.
        string roleScope;
        // The null-forgiving operator relies on ExtractToken pairing a null failure with a
        // non-empty token.
        if (IsGodTokenValid(token!))
        {
            roleScope = ScopeFull;
        }
        else if (_webTokenManager is not null && _webTokenManager.IsWebToken(token))
        {
            roleScope = ScopeWeb;
        }
        else
        {
            return Task.FromResult(AuthenticateResult.Fail("Invalid token"));
        }

        // Identity claims come from the service process's account, not from the caller; only the
        // scope claim varies by token.
        var claims = new[]
        {
            new Claim(ClaimTypes.NameIdentifier, GetUserSid()),
            new Claim(ClaimTypes.Name, Environment.UserName),
            new Claim(TokenScopeClaimType, roleScope),
        };

        var identity = new ClaimsIdentity(claims, Scheme.Name);
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, Scheme.Name);

        return Task.FromResult(AuthenticateResult.Success(ticket));
    }

    /// <summary>
    /// Prefix that identifies a media-surface request (<c>"/api/media"</c>), matched case-sensitively
    /// against the path-base-stripped request path.
    /// </summary>
    private static readonly PathString MediaPathPrefix = new PathString("/api/media");

    /// <summary>
    /// Prefix that identifies a hub-surface request (<c>"/hubs"</c>), matched case-sensitively
    /// against the path-base-stripped request path.
    /// </summary>
    /// <remarks>
    /// SignalR clients cannot attach an <c>Authorization</c> header on WebSocket upgrades, so the
    /// client passes the API token via <c>?access_token=&lt;token&gt;</c>.
    /// </remarks>
    private const string HubPathPrefix = "/hubs";

    private (string? Token, string? Failure) ExtractToken()
    {
        // A present Authorization header decides the outcome, and the query fallback is never
        // consulted, even when the header is bad.
        if (Request.Headers.ContainsKey("Authorization"))
        {
            var authHeader = Request.Headers["Authorization"].ToString();

            // The scheme name is matched case-insensitively; the token after it is trimmed.
            if (!authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return (null, "Invalid Authorization scheme");
            }

            var headerToken = authHeader.Substring("Bearer ".Length).Trim();
            return string.IsNullOrEmpty(headerToken) ? (null, "Invalid token") : (headerToken, null);
        }

        // Exact-prefix, ordinal (case-sensitive) match — only hub and media requests may use the
        // query-string fallback.
        if (Request.Path.StartsWithSegments(HubPathPrefix, StringComparison.Ordinal)
            || Request.Path.StartsWithSegments(MediaPathPrefix, StringComparison.Ordinal))
        {
            var queryToken = Request.Query["access_token"].ToString();
            if (!string.IsNullOrEmpty(queryToken))
            {
                return (queryToken, null);
            }
        }

        // The same message is returned for a hub or media path when access_token is empty.
        return (null, "Missing Authorization header");
    }

    /// <summary>
    /// Fixed-time comparison of the presented token against the god token.
    /// </summary>
    /// <remarks>
    /// Compares the UTF-8 bytes with <see cref="CryptographicOperations.FixedTimeEquals"/>, which does not
    /// early-exit on the first mismatching byte. An unexpected failure is treated as not authenticated.
    /// </remarks>
    private bool IsGodTokenValid(string token)
    {
        try
        {
            var providedBytes = System.Text.Encoding.UTF8.GetBytes(token);
            var expectedBytes = System.Text.Encoding.UTF8.GetBytes(_expectedToken);

            return CryptographicOperations.FixedTimeEquals(providedBytes, expectedBytes);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Gets the current user's SID (Security Identifier).
    /// </summary>
    private static string GetUserSid()
    {
        if (OperatingSystem.IsWindows())
        {
            var identity = WindowsIdentity.GetCurrent();
            // A null SID becomes an empty NameIdentifier claim rather than a failure.
            return identity.User?.Value ?? string.Empty;
        }

        return Environment.UserName; // Fallback for non-Windows
    }
}
