/*
 * Provides ping and status handlers that run through HandlerInvoker.RunAsync. Each first requires
 * a resolvable caller identity, then reports liveness, or the connected device count, service
 * version and base directory.
 */
using Microsoft.AspNetCore.Http;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Utilities;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Extensions;

namespace WeltaVio.Service.IPC.Handlers;

internal static class InfrastructureHandlers
{
    public static Task<IResult> GetPing(PingRequest request, HttpContext ctx, ILogger<Program> logger, CancellationToken cancellationToken)
    {
        return HandlerInvoker.RunAsync(logger, nameof(GetPing), () =>
        {
            // The resolved context is discarded. The call is made only so that an unauthenticated
            // caller raises the 401 PreBuiltResultException before any response is built.
            _ = HandlerHelpers.ResolveClientContextOrUnauthorizedFrom(ctx);

            return Task.FromResult(new PingResponse { Success = true, Timestamp = DateTime.UtcNow });
        }, cancellationToken);
    }

    public static Task<IResult> GetStatus(GetStatusRequest request, IDeviceDetector deviceDetector, HttpContext ctx, ILogger<Program> logger, CancellationToken cancellationToken)
    {
        return HandlerInvoker.RunAsync(logger, nameof(GetStatus), async () =>
        {
            _ = HandlerHelpers.ResolveClientContextOrUnauthorizedFrom(ctx);

            // DeviceCount covers only the devices the detector currently reports as connected, not
            // registered offline ones. ServiceContentRoot reports the application's base
            // directory.
            var devices = await deviceDetector.GetConnectedDevicesAsync(cancellationToken);

            return new GetStatusResponse
            {
                Success = true,
                Status = "Running",
                DeviceCount = devices.Count,
                ServiceVersion = DisplayVersion.Format(typeof(InfrastructureHandlers).Assembly),
                ServiceContentRoot = AppContext.BaseDirectory
            };
        }, cancellationToken);
    }
}
