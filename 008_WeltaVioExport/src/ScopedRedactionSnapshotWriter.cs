using Microsoft.Extensions.DependencyInjection;
using WeltaVio.Core.Interfaces.Redaction;

namespace WeltaVio.Export;

/// <summary>
/// <see cref="IRedactionSnapshotWriter"/> for the singleton export engine: each snapshot runs in
/// its own service scope through the host's scoped <see cref="IRedactionResolutionService"/>,
/// which stores the view's redaction state against the export id and Bates range.
/// </summary>
public sealed class ScopedRedactionSnapshotWriter : IRedactionSnapshotWriter
{
    private readonly IServiceScopeFactory _scopeFactory;

    public ScopedRedactionSnapshotWriter(IServiceScopeFactory scopeFactory)
        => _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));

    public async Task SnapshotAsync(string viewId, string exportId, string? batesRange, CancellationToken cancellationToken = default)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<IRedactionResolutionService>()
            .SnapshotAtExportAsync(viewId, exportId, batesRange, cancellationToken).ConfigureAwait(false);
    }
}
