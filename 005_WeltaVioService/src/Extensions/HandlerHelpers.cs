/*
 * Shared helpers for HTTP handlers that validate input, build JSON error results and resolve the
 * caller and the target device. Each error helper wraps a message in the same response shape, with
 * Success false, an error code string and a matching status code. Client resolution turns an
 * authentication failure into a PreBuiltResultException carrying a 401 result. Device lookup
 * returns either a Device or an error result, never both.
 */
using Microsoft.AspNetCore.Http;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Infrastructure;
using IResult = Microsoft.AspNetCore.Http.IResult;

namespace WeltaVio.Service.Extensions;

internal static class HandlerHelpers
{
    /// <summary>
    /// Returns null when the value is usable, and a 400 result for null, empty or whitespace input.
    /// </summary>
    public static IResult? ValidateDeviceUdid(string deviceUdid)
    {
        return string.IsNullOrWhiteSpace(deviceUdid)
            ? ValidationError("DeviceUdid is required")
            : null;
    }

    /// <summary>
    /// Checks the lower bound first. With maxPageSize 100, a value of 0 gives the "greater than 0"
    /// error, 101 gives "cannot exceed 100", and 1 through 100 give null.
    /// </summary>
    public static IResult? ValidatePageSize(int pageSize, int maxPageSize)
    {
        return pageSize <= 0
            ? ValidationError("PageSize must be greater than 0")
            : pageSize > maxPageSize
                ? ValidationError($"PageSize cannot exceed {maxPageSize}")
                : null;
    }

    public static IResult ValidationError(string message)
    {
        var response = new GenericErrorResponse { Success = false, ErrorCode = "VALIDATION_FAILED", ErrorMessage = message };
        return Results.Json(response, statusCode: 400);
    }

    public static IResult Forbidden(string message)
    {
        var response = new GenericErrorResponse { Success = false, ErrorCode = "ACCESS_DENIED", ErrorMessage = message };
        return Results.Json(response, statusCode: 403);
    }

    public static IResult Unauthorized(string message)
    {
        var response = new GenericErrorResponse { Success = false, ErrorCode = "UNAUTHENTICATED", ErrorMessage = message };
        return Results.Json(response, statusCode: 401);
    }

    /// <summary>
    /// Uses the GetClientContext extension, which throws InvalidOperationException for an
    /// unauthenticated user; that exception's message becomes the 401 body.
    /// </summary>
    public static ClientContext ResolveClientContextOrUnauthorized(HttpContext context)
    {
        try
        {
            return context.GetClientContext();
        }
        catch (InvalidOperationException ex)
        {
            throw new PreBuiltResultException(Unauthorized(ex.Message));
        }
    }

    /// <summary>
    /// Performs the same conversion through ClientContext.FromHttpContext. Only
    /// InvalidOperationException is converted, and any other exception propagates unchanged.
    /// </summary>
    public static ClientContext ResolveClientContextOrUnauthorizedFrom(HttpContext context)
    {
        try
        {
            return ClientContext.FromHttpContext(context);
        }
        catch (InvalidOperationException ex)
        {
            throw new PreBuiltResultException(Unauthorized(ex.Message));
        }
    }

    public static async Task<(Device? device, IResult? error)> LookupAndAuthorizeDeviceAsync(
        string deviceUdid,
        IDeviceDetector detector,
        IDeviceRegistry registry,
        string userSid,
        string username,
        CancellationToken ct)
    {
        // A connected device takes priority and needs only the ownership check. The registry is
        // consulted only when the UDID is not among the connected devices, and the UDID comparison
        // is an exact, case-sensitive string match.
        var connectedDevices = await detector.GetConnectedDevicesAsync(ct);
        var detectedDevice = connectedDevices.FirstOrDefault(d => d.Udid == deviceUdid);
        if (detectedDevice is not null)
        {
            var isOwned = await registry.IsDeviceOwnedByAsync(detectedDevice, userSid, ct);
            if (!isOwned)
            {
                return (null, Forbidden($"Access denied: Device '{deviceUdid}' is not owned by user '{username}'"));
            }

            return (detectedDevice, null);
        }

        var registeredDevices = registry.GetDevicesBySid(userSid);
        var registration = registeredDevices.FirstOrDefault(r => r.DeviceUdid == deviceUdid);
        if (registration is null)
        {
            return (null, NotFound($"Device '{deviceUdid}' is not registered to user '{username}'"));
        }

        // An offline device is usable only if it has a recorded backup, so a registration with no
        // LastBackupTime yields a 409.
        if (registration.LastBackupTime is null)
        {
            return (null, Conflict($"Device '{deviceUdid}' has no backup. Cannot perform operations on devices without backups."));
        }

        // Unlike the disconnected-device resolver, only null fields get placeholders here, so
        // blank strings pass through. ConnectedAt is the registration's creation time.
        var registeredDevice = new Device
        {
            Udid = registration.DeviceUdid,
            DeviceName = registration.DeviceName ?? $"Device {registration.DeviceUdid[..8]}",
            DeviceModel = registration.DeviceModel ?? "Unknown",
            ProductVersion = registration.ProductVersion ?? "Unknown",
            ConnectedAt = registration.CreatedAt
        };

        return (registeredDevice, null);
    }

    public static IResult NotFound(string message)
    {
        var response = new GenericErrorResponse { Success = false, ErrorCode = "NOT_FOUND", ErrorMessage = message };
        return Results.Json(response, statusCode: 404);
    }

    private static IResult Conflict(string message)
    {
        var response = new GenericErrorResponse { Success = false, ErrorCode = "INVALID_OPERATION", ErrorMessage = message };
        return Results.Json(response, statusCode: 409);
    }

    private sealed class GenericErrorResponse : ResponseBase
    {
    }
}
