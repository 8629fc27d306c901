using WeltaVio.Core.IPC.Messages.Requests;

namespace WeltaVio.App.Client.Services.Diagnostics;

/// <summary>
/// Ships a captured client exception to the backend error log through the
/// <see cref="WebRpcTransport"/>.
/// </summary>
internal sealed class HttpClientErrorLog : IClientErrorLog
{
    private readonly WebRpcTransport _transport;

    internal HttpClientErrorLog(WebRpcTransport transport)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public async Task ReportAsync(
        Exception? exception,
        string? source,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A null exception still produces a report with only Source and timestamp set.
            var request = new ReportClientErrorRequest
            {
                ExceptionType = exception?.GetType().FullName,
                Message = exception?.Message,
                StackTrace = exception?.StackTrace,
                Source = source,
                ClientTimestampUtc = DateTime.UtcNow,
            };
            await _transport.SendAsync<ReportClientErrorRequest, ReportClientErrorResponse>(
                    "/api/diagnostics/client-error", request, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The report is best-effort: a reporting failure must never surface as
            // another exception inside the very error path it is reporting from.
        }
    }
}
