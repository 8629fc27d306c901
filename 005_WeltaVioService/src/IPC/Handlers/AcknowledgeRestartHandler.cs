using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Service.Components;
using WeltaVio.Service.Infrastructure;

namespace WeltaVio.Service.IPC.Handlers;

/// <summary>
/// Completes the service-side restart handshake after the client has
/// relaunched and registered. The handler does no other work and does not
/// depend on the update coordinator.
/// </summary>
internal static class AcknowledgeRestartHandler
{
    /// <summary>
    /// Marks the requested apply complete.
    /// </summary>
    public static Task<IResult> Handle(
        AcknowledgeRestartRequest request,
        RestartRegistrationHandshake handshake,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Success is reported only after Acknowledge returns without throwing; a throwing
        // acknowledge surfaces through the invoker instead of a success response.
        return HandlerInvoker.RunAsync<AcknowledgeRestartResponse>(
            logger,
            nameof(AcknowledgeRestartHandler),
            () =>
            {
                // The apply id is handed over unchecked; any validation of it rests with the
                // handshake.
                handshake.Acknowledge(request.ApplyId);
                return Task.FromResult(new AcknowledgeRestartResponse { Success = true });
            },
            cancellationToken);
    }
}
