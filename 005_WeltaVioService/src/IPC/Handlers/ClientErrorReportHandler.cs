using Microsoft.AspNetCore.Http;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Service.Diagnostics;
using WeltaVio.Service.Infrastructure;

namespace WeltaVio.Service.IPC.Handlers;

/// <summary>
/// Records an unhandled client error into the central service log, rather
/// than only in the client's local disk log.
/// </summary>
/// <remarks>
/// Completes after handing the error to the writer.
/// </remarks>
internal static class ClientErrorReportHandler
{
    public static Task<IResult> Handle(
        ReportClientErrorRequest request,
        IClientErrorLogWriter writer,
        Microsoft.Extensions.Logging.ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Success means the writer accepted the report without throwing; it does not promise the
        // entry reached disk.
        return HandlerInvoker.RunAsync<ReportClientErrorResponse>(
            logger,
            nameof(ClientErrorReportHandler),
            () =>
            {
                writer.Write(request);
                return Task.FromResult(new ReportClientErrorResponse { Success = true });
            },
            cancellationToken);
    }
}
