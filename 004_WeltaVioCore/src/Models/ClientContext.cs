using System;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;

namespace WeltaVio.Core.Models;

/// <summary>
/// Client context extracted from authenticated request.
/// SID is the immutable per-device identity from Windows authentication.
/// </summary>
public class ClientContext
{
    /// <summary>
    /// User SID from WindowsIdentity. Immutable device identifier tied to login.
    /// </summary>
    public string UserSid { get; init; } = string.Empty;

    /// <summary>
    /// Windows username (domain\user). May change or display aliases.
    /// </summary>
    public string Username { get; init; } = string.Empty;

    /// <summary>
    /// Client ID from Kestrel connection (for SignalR event routing).
    /// </summary>
    public string ClientId { get; init; } = string.Empty;

    /// <summary>
    /// Extract client context from HTTP context using WindowsIdentity.
    /// </summary>
    public static ClientContext FromHttpContext(HttpContext ctx)
    {
        // HttpContext is required; a null context throws here instead of failing later on
        // ctx.User.
        if (ctx == null)
        {
            throw new ArgumentNullException(nameof(ctx));
        }

        // Windows Integrated Authentication: extract SID from WindowsIdentity
        if (OperatingSystem.IsWindows() && ctx.User.Identity is WindowsIdentity windowsIdentity)
        {
            // The Windows path never throws: a missing SID or name becomes an empty string, unlike
            // the claims path below.
            return new ClientContext
            {
                UserSid = windowsIdentity.User?.Value ?? string.Empty,
                Username = windowsIdentity.Name ?? string.Empty,
                ClientId = ctx.Connection.Id
            };
        }

        // Fallback for non-Windows (development/testing on Linux):
        // Extract SID or username from claims
        ClaimsPrincipal user = ctx.User;
        // The standard NameIdentifier claim wins over a raw "sid" claim; if neither is present the
        // SID is empty and rejected below.
        string sid = user.FindFirst(ClaimTypes.NameIdentifier)?.Value
                  ?? user.FindFirst("sid")?.Value
                  ?? string.Empty;

        // Username may stay empty; only the SID is mandatory for a valid context.
        string username = user.FindFirst(ClaimTypes.Name)?.Value
                       ?? user.Identity?.Name
                       ?? string.Empty;

        // Without a SID there is no stable identity to tie devices to, so the request fails rather
        // than continuing anonymously.
        if (string.IsNullOrEmpty(sid))
        {
            throw new InvalidOperationException("User identifier (SID) not found in claims. Authentication may have failed.");
        }

        return new ClientContext
        {
            UserSid = sid,
            Username = username,
            ClientId = ctx.Connection.Id
        };
    }
}
