using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Service.Components;
using WeltaVio.Service.Infrastructure;

namespace WeltaVio.Service.IPC.Handlers;

/// <summary>
/// Initiates applying the requested staged release version through the
/// update apply coordinator.
/// </summary>
internal static class ApplyUpdateHandler
{
    /// <summary>
    /// Passes the requested <see cref="ApplyUpdateRequest.Version"/> to the
    /// coordinator and returns its response.
    /// </summary>
    public static Task<IResult> Handle(
        ApplyUpdateRequest request,
        ServiceConfiguration config,
        UpdateApplyCoordinator coordinator,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // The token reaches both the coordinator and the invoker, so a cancelled request stops the
        // apply call as well as the wrapper.
        return HandlerInvoker.RunAsync<ApplyUpdateResponse>(
            logger,
            nameof(ApplyUpdateHandler),
            () => coordinator.ApplyAsync(request.Version, config, cancellationToken),
            cancellationToken);
    }
}
