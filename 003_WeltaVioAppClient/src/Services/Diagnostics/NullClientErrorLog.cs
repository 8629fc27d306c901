namespace WeltaVio.App.Client.Services.Diagnostics;

/// <summary>
/// A sink that drops every report.
/// </summary>
public sealed class NullClientErrorLog : IClientErrorLog
{
    /// <summary>
    /// Ignores all arguments and completes synchronously.
    /// </summary>
    public Task ReportAsync(
        Exception? exception,
        string? source,
        CancellationToken cancellationToken = default)
    {
        // Best-effort no-op: a registered-but-unwired sink must not fail the
        // error path it is supposed to observe.
        return Task.CompletedTask;
    }
}
