/*
 * An endpoint filter marks each request as coming from the web app client or not, before the
 * endpoint runs. It writes a new context to the shared accessor's Current, which code running
 * later in the same request can read.
 */
using Microsoft.AspNetCore.Http;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration;
using ShClientTypeContext = WeltaVio.Service.Orchestration.ClientTypeContext;

namespace WeltaVio.Service.Extensions;

public sealed class ClientTypeContextEndpointFilter : IEndpointFilter
{
    private readonly IClientTypeContextAccessor _contextAccessor;

    public ClientTypeContextEndpointFilter(IClientTypeContextAccessor contextAccessor)
    {
        _contextAccessor = contextAccessor ?? throw new ArgumentNullException(nameof(contextAccessor));
    }

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var request = context.HttpContext.Request;
        // The match is exact and case-sensitive on "webapp"; a missing header or query value
        // becomes an empty string and counts as false.
        var fromXClient = string.Equals(request.Headers["X-Client"].ToString(), "webapp", StringComparison.Ordinal);
        var fromQuery = string.Equals(request.Query["client"].ToString(), "webapp", StringComparison.Ordinal);

        // Set before calling next so the endpoint sees it; either the header or the query value is
        // enough.
        _contextAccessor.Current = new ShClientTypeContext
        {
            IsWebAppClient = fromXClient || fromQuery
        };

        return await next(context);
    }
}
