using Microsoft.AspNetCore.Http;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Service.Abstractions;
using WeltaVio.Service.Infrastructure;

namespace WeltaVio.Service.IPC.Handlers;

/// <summary>
/// Records an explicit "install later" choice. The requested time is stored in
/// the configuration, so it survives a service restart.
/// </summary>
/// <remarks>
/// Past timestamps are clamped to the current time rather than rejected.
/// </remarks>
internal static class DeferUpdateHandler
{
    public static Task<IResult> Handle(
        DeferUpdateRequest request,
        ServiceConfiguration config,
        IConfigurationManager configurationManager,
        ITimeProvider timeProvider,
        Microsoft.Extensions.Logging.ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        return HandlerInvoker.RunAsync<DeferUpdateResponse>(
            logger,
            nameof(DeferUpdateHandler),
            async () =>
            {
                // Comparing against one sampled time keeps the clamp and the stored value
                // consistent.
                var now = timeProvider.UtcNow;
                // Example: with now at 10:00 and a request for 09:30, the deferral is stored as
                // 10:00, which lifts it at once.
                var effective = request.DeferUntilUtc < now
                    ? now
                    : request.DeferUntilUtc;

                // The in-memory value is set before persisting, so if the save throws the live
                // config already carries the new deferral.
                config.Updates.DeferUntilUtc = effective;
                await configurationManager.UpdateConfigurationAsync(config, cancellationToken).ConfigureAwait(false);

                return new DeferUpdateResponse
                {
                    Success = true,
                    DeferUntilUtc = effective
                };
            },
            cancellationToken);
    }
}
