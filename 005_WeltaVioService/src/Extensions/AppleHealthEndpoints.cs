/*
 * Exposes one authorized GET endpoint that reports the health monitor's current state, its
 * detection counts, the host OS version and a count of known devices per trust level.
 * MapAppleHealthEndpoints registers the route and its response metadata. The handler body is
 * passed as a lambda to HandlerInvoker.RunAsync together with the logger, the handler's own name
 * and the request's cancellation token.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.IPC.Messages.Responses;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
using WeltaVio.Devices.HostInterop.Interfaces;
using ShResponseType = WeltaVio.Devices.Contracts.IPC.Messages.Responses.GetAppleAvailabilityResponse;
using WeltaVio.Service.Infrastructure;
using System.Threading.Tasks;

namespace WeltaVio.Service.Extensions;

public static class AppleHealthEndpoints
{
    public static WebApplication MapAppleHealthEndpoints(this WebApplication app)
    {
        // The route requires authorization and advertises the success type plus 401 and 500
        // problem responses.
        app.MapGet("/api/health/apple", GetAppleAvailability)
           .RequireAuthorization()
           .WithName(nameof(GetAppleAvailability))
            .Produces<ShResponseType>()
            .ProducesProblem(401)
            .ProducesProblem(500);

        return app;
    }

    public static Task<IResult> GetAppleAvailability(
        IUsbmuxdHealthMonitor healthMonitor,
        IDeviceStateView stateView,
        ILogger<Program> logger,
        CancellationToken cancellationToken) =>
        HandlerInvoker.RunAsync(logger, nameof(GetAppleAvailability), () =>
        {
            // DetectionCounts may be null, so the null-conditional reads below leave both count
            // fields null instead of throwing.
            var counts = healthMonitor.DetectionCounts;
            var windowsVersion = Environment.OSVersion.Version;

            // TrustCounts holds only trust values that at least one device has: devices with trust
            // A, A, B give {A: 2, B: 1}, and no devices give an empty dictionary.
            var response = new ShResponseType
            {
                Success = true,
                State = healthMonitor.CurrentState,
                AppleUsbDeviceCount = counts?.AppleUsbDeviceCount,
                MuxDeviceCount = counts?.MuxDeviceCount,
                WindowsVersion =
                    $"{windowsVersion.Major}.{windowsVersion.Minor}.{windowsVersion.Build}",
                TrustCounts = stateView.GetDevices()
                    .GroupBy(d => d.Trust)
                    .ToDictionary(g => g.Key, g => g.Count())
            };

            return Task.FromResult(response);
        }, cancellationToken);
}
