using WeltaVio.Core.Api;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Service.Authentication;
using Microsoft.AspNetCore.Http;

namespace WeltaVio.Service.Authentication;

/// <summary>
/// Middleware enforcing the post-authentication endpoint scope for the scoped web-app passkey.
///
/// <para><b>Validation-derived scope.</b> The scope is read ONLY off the authenticated principal's
/// <c>token_scope</c> claim, which <see cref="BearerTokenAuthHandler"/> stamps after validating the token —
/// never from a client-supplied header or cookie. A web-scoped caller's permitted set is derived at request
/// time from <see cref="ApiEndpoints.IsWebScoped"/>.</para>
///
/// <para><b>Full scope (god token) and unauthenticated callers pass through untouched.</b> Unauthenticated
/// callers (no <c>token_scope</c> claim) are left to the authorization pipeline.</para>
/// </summary>
public sealed class WebTokenScopeMiddleware
{
    private readonly RequestDelegate _next;

    public WebTokenScopeMiddleware(RequestDelegate next)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var principal = context.User;
        // Read ONLY the stamped (validation-derived) scope claim.
        var scope = principal?.FindFirst(BearerTokenAuthHandler.TokenScopeClaimType)?.Value;
        var classifier = ClassifierFor(scope);

        if (classifier is not null)
        {
            // A request with no path is checked as the empty string, which the web classifier must
            // reject or allow.
            var path = context.Request.Path.HasValue ? context.Request.Path.Value! : string.Empty;
            if (!classifier(path))
            {
                // The response is written and the pipeline short-circuits, so _next is never
                // called.
                await WriteForbiddenAsync(context, path);
                return;
            }
        }

        await _next(context);
    }

    /// <summary>
    /// Resolves the endpoint predicate for a validation-derived scope value.
    ///
    /// <list type="bullet">
    /// <item><description><c>token_scope = "web"</c> → <see cref="ApiEndpoints.IsWebScoped"/>.</description></item>
    /// <item><description><c>token_scope = "full"</c> (god token) and everything else → <c>null</c>
    /// (no scope gate).</description></item>
    /// </list>
    /// </summary>
    private static Func<string, bool>? ClassifierFor(string? scope) => scope switch
    {
        BearerTokenAuthHandler.ScopeWeb => ApiEndpoints.IsWebScoped,
        _ => null,
    };

    /// <summary>
    /// Writes the denial as a structured 403 JSON response with error code <c>ACCESS_DENIED</c>.
    /// </summary>
    private static async Task WriteForbiddenAsync(HttpContext context, string path)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        context.Response.ContentType = "application/json";

        var payload = new WebScopeForbiddenResponse
        {
            Success = false,
            ErrorCode = "ACCESS_DENIED",
            ErrorMessage = $"The scoped web token is not permitted to call '{path}'.",
        };

        // The write is cancelled if the client disconnects.
        await context.Response.WriteAsJsonAsync(payload, context.RequestAborted);
    }

    /// <summary>
    /// Transport-local denial envelope, extending <see cref="ResponseBase"/> so it carries the
    /// canonical serialized keys (<c>success</c>, <c>errorCode</c>, <c>errorMessage</c>).
    /// </summary>
    private sealed class WebScopeForbiddenResponse : ResponseBase
    {
    }
}
