using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using WeltaVio.Service.Auth;

namespace WeltaVio.Service.Endpoints;

/// <summary>
/// Anonymous renewal endpoint for the web app's bearer token.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><description><c>POST /api/session</c> — mint a fresh bearer; return
///   <c>{ "token": "...", "scheme": "Bearer" }</c>.</description></item>
/// </list>
/// </remarks>
public static class WebSessionEndpoints
{
    /// <summary>
    /// Adds the anonymous web-app session-renewal route.
    /// </summary>
    public static WebApplication MapWebSessionEndpoints(this WebApplication app)
    {
        app.MapPost("/api/session", ReissueSession)
           .WithName("WebSessionReissue")
           .AllowAnonymous();

        return app;
    }

    /// <summary>
    /// Reissues the bearer token and returns it together with its scheme.
    /// </summary>
    /// <param name="webTokenManager">Scoped token manager for the current launch.</param>
    internal static IResult ReissueSession(ScopedWebTokenManager webTokenManager)
    {
        var response = new WebSessionResponse
        {
            Token = webTokenManager.Reissue(),
            Scheme = "Bearer"
        };

        return Results.Json(response);
    }

    /// <summary>
    /// JSON body for the session-renewal endpoint.
    /// </summary>
    public sealed class WebSessionResponse
    {
        /// <summary>The freshly minted bearer.</summary>
        [JsonPropertyName("token")]
        public required string Token { get; init; }

        /// <summary>Always <c>"Bearer"</c>; lets a client confirm the scheme without hardcoding it.</summary>
        [JsonPropertyName("scheme")]
        public required string Scheme { get; init; }
    }
}
