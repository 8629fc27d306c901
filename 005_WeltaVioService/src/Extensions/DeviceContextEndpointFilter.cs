/*
 * Runs before device-scoped endpoints and binds each request to a single device. It reads the UDID
 * from the X-Device-Udid header, or from the udid query parameter on media paths. It rejects a
 * UDID that is missing or shaped like a path, then checks that the caller owns it, and only then
 * stores a Device in the shared IDeviceContextAccessor for the endpoint to read. Every rejection
 * returns a result without calling the next delegate.
 */
using System.IO;
using Microsoft.AspNetCore.Http;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration;

namespace WeltaVio.Service.Extensions;

public class DeviceContextEndpointFilter(
    ILogger<DeviceContextEndpointFilter> logger,
    IDeviceContextAccessor contextAccessor,
    IDevicePathResolver pathResolver,
    IDeviceRegistry deviceRegistry)
    : ComponentBase(logger, "Device Filter"), IEndpointFilter
{
    private const string DeviceUdidHeaderName = "X-Device-Udid";

    /// <summary>
    /// Trimming leaves "/api/media". StartsWithSegments matches whole segments, so "/api/media" and
    /// "/api/media/photo" match but "/api/mediax" does not.
    /// </summary>
    private static readonly PathString MediaPathPrefix = new("/api/media/".TrimEnd('/'));

    private readonly IDeviceContextAccessor _contextAccessor = contextAccessor ?? throw new ArgumentNullException(nameof(contextAccessor));
    private readonly IDevicePathResolver _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
    private readonly IDeviceRegistry _deviceRegistry = deviceRegistry ?? throw new ArgumentNullException(nameof(deviceRegistry));

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var deviceUdid = ReadDeviceUdid(context);

        if (string.IsNullOrWhiteSpace(deviceUdid))
        {
            LogWarning(Device.Empty, "No device UDID supplied (header {Header} missing) for {Endpoint}",
                DeviceUdidHeaderName, context.HttpContext.Request.Path);
            var detail = IsMediaPath(context.HttpContext.Request.Path)
                ? "set X-Device-Udid header or ?udid= query param"
                : "set X-Device-Udid header";
            return HandlerHelpers.ValidationError($"Device UDID is required ({detail})");
        }

        var malformedReason = TryGetMalformedUdidReason(deviceUdid);
        if (malformedReason != null)
        {
            LogWarning(Device.Empty, "Malformed device UDID rejected for {Endpoint}: {Reason}",
                context.HttpContext.Request.Path, malformedReason);
            return HandlerHelpers.ValidationError($"Device UDID is malformed: {malformedReason}");
        }

        var denial = TryGetAccessDenial(context, deviceUdid);
        if (denial != null)
        {
            return denial;
        }

        // A placeholder Device: only Udid and the resolved DatabasePath come from the request,
        // while the name, model and version are fixed strings.
        var device = new Device
        {
            Udid = deviceUdid,
            DatabasePath = _pathResolver.GetDatabasePath(deviceUdid),
            DeviceName = "API",
            DeviceModel = "Query",
            ProductVersion = "Unknown"
        };
        // Set before next runs so the endpoint can read this device from the accessor.
        _contextAccessor.Current = new DeviceContext
        {
            Device = device,
            Options = null
        };
        LogInfo(device, "DeviceContext set for {Endpoint}", context.HttpContext.Request.Path);

        var result = await next(context);
        return result;
    }

    /// <summary>
    /// Returns null when access is allowed, otherwise a 401 or 403 result. The demo device is
    /// refused before any identity lookup takes place.
    /// </summary>
    private Microsoft.AspNetCore.Http.IResult? TryGetAccessDenial(EndpointFilterInvocationContext context, string udid)
    {
        if (DemoDevice.Is(udid))
        {
            LogWarning(Device.Empty, "Demo device rejected on {Endpoint} in a non-DEBUG build", context.HttpContext.Request.Path);
            return HandlerHelpers.Forbidden($"Access denied: Device '{udid}' is not available");
        }

        ClientContext clientContext;
        try
        {
            // A failure to build the client context becomes a 401 carrying the exception's
            // message.
            clientContext = ClientContext.FromHttpContext(context.HttpContext);
        }
        catch (InvalidOperationException ex)
        {
            return HandlerHelpers.Unauthorized(ex.Message);
        }

        if (string.IsNullOrWhiteSpace(clientContext.UserSid))
        {
            return HandlerHelpers.Unauthorized("User identifier (SID) not found. Authentication may have failed.");
        }

        // Ownership is checked against the caller's SID. The Username appears only in the denial
        // text.
        if (!_deviceRegistry.IsDeviceOwnedBy(udid, clientContext.UserSid))
        {
            LogWarning(Device.Empty, "Device {Udid} is not owned by the caller; rejected on {Endpoint}",
                udid, context.HttpContext.Request.Path);
            return HandlerHelpers.Forbidden($"Access denied: Device '{udid}' is not owned by user '{clientContext.Username}'");
        }

        return null;
    }

    /// <summary>
    /// A header with non-blank text wins, and the udid query parameter is consulted only for media
    /// paths. Example: a missing header plus ?udid=abc on /api/media/x yields "abc", while the same
    /// request on another path yields null.
    /// </summary>
    private static string? ReadDeviceUdid(EndpointFilterInvocationContext context)
    {
        var request = context.HttpContext.Request;
        if (request.Headers.TryGetValue(DeviceUdidHeaderName, out var headerValue))
        {
            var value = headerValue.ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        if (IsMediaPath(request.Path))
        {
            var queryValue = request.Query["udid"].ToString();
            if (!string.IsNullOrWhiteSpace(queryValue))
            {
                return queryValue;
            }
        }

        return null;
    }

    private static bool IsMediaPath(PathString path) =>
        path.StartsWithSegments(MediaPathPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Returns the first problem found, or null when the UDID works as a single file name. "../a"
    /// fails the '..' check and "a/b" fails the separator check. The last check uses the platform's
    /// set of invalid file name characters.
    /// </summary>
    private static string? TryGetMalformedUdidReason(string udid)
    {
        if (udid.Contains("..", StringComparison.Ordinal))
        {
            return "contains directory traversal sequence '..'";
        }

        if (udid.Contains('/') || udid.Contains('\\'))
        {
            return "contains path separator";
        }

        if (udid.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return "contains invalid filename characters";
        }

        return null;
    }
}
