using Microsoft.AspNetCore.Http;
using WeltaVio.Devices.Contracts.Diagnostics;
using WeltaVio.Devices.Contracts.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.IPC.Messages.Responses;
using WeltaVio.Service.Diagnostics;
using WeltaVio.Service.Infrastructure;

namespace WeltaVio.Service.IPC.Handlers;

/// <summary>
/// Returns the local diagnostic log of one device.
/// </summary>
/// <remarks>
/// The handler is a thin pass-through that validates the request's device
/// identifier and projects the reader's result into the wire contract.
/// </remarks>
internal static class DeviceLogQueryHandler
{
    /// <summary>
    /// Reads the device's log, limited by the request's time filter and line
    /// cap. The device identifier is required.
    /// </summary>
    public static Task<IResult> Handle(
        GetDeviceLogRequest request,
        DeviceLogReader reader,
        Microsoft.Extensions.Logging.ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        return HandlerInvoker.RunAsync<GetDeviceLogResponse>(
            logger,
            nameof(DeviceLogQueryHandler),
            () =>
            {
                // Whitespace-only ids are rejected here; the invoker turns the exception into the
                // error response.
                if (string.IsNullOrWhiteSpace(request.Udid))
                {
                    throw new ArgumentException("A device UDID is required.", nameof(request));
                }

                // SinceUtc and MaxLines pass through unchanged; the reader applies the filter, the
                // cap and the truncation flag.
                var result = reader.GetDeviceLog(request.Udid, request.SinceUtc, request.MaxLines);

                var response = new GetDeviceLogResponse
                {
                    Success = true,
                    Entries = result.Entries.ToList(),
                    Truncated = result.Truncated
                };
                return Task.FromResult(response);
            },
            cancellationToken);
    }
}
