namespace WeltaVio.App.Client.Services.Diagnostics;

/// <summary>Reports a client exception to the service; implemented by <see cref="HttpClientErrorLog"/> and <see cref="NullClientErrorLog"/>.</summary>
public interface IClientErrorLog
{
    Task ReportAsync(Exception? exception, string? source, CancellationToken cancellationToken = default);
}
