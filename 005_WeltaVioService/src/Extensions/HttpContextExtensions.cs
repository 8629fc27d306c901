/*
 * Derives the caller's identity from an authenticated HttpContext. The SID and name come from a
 * Windows identity, or otherwise from the name-identifier and name claims.
 */
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
using WeltaVio.Core.Extensions;
using WeltaVio.Core.Models;

namespace WeltaVio.Service.Extensions;

public static class HttpContextExtensions
{
    public static ClientContext GetClientContext(this HttpContext context)
    {
        var identity = context.User?.Identity;
        // A null or unauthenticated identity throws InvalidOperationException, which the handler
        // helpers convert into a 401 result.
        if (identity is null || !identity.IsAuthenticated)
        {
            throw new InvalidOperationException("User is not authenticated");
        }

        if (identity is WindowsIdentity windowsIdentity)
        {
            return new ClientContext
            {
                UserSid = windowsIdentity.User?.Value ?? string.Empty,
                Username = windowsIdentity.Name ?? string.Empty,
                ClientId = context.Connection.Id ?? string.Empty
            };
        }

        // Missing claims, SID, name or connection id become empty strings, so no ClientContext
        // field built here is null.
        var nameIdentifier = context.User?.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? string.Empty;
        var name = context.User?.FindFirst(ClaimTypes.Name)?.Value ?? string.Empty;

        return new ClientContext
        {
            UserSid = nameIdentifier,
            Username = name,
            ClientId = context.Connection.Id ?? string.Empty
        };
    }
}
