using Microsoft.Extensions.DependencyInjection;
using WeltaVio.Core.Interfaces.Redaction;

namespace WeltaVio.Export;

/// <summary>
/// <see cref="IRedactionSnapshotWriter"/> for the export engine of one request scope: each snapshot
/// runs through that scope's <see cref="IRedactionResolutionService"/> (whose redaction store is the
/// request's device's), which stores the view's redaction state against the export id and Bates range.
/// </summary>
public sealed class ScopedRedactionSnapshotWriter : IRedactionSnapshotWriter
{
    private readonly IServiceProvider _scope;

    public ScopedRedactionSnapshotWriter(IServiceProvider scope)
        => _scope = scope ?? throw new ArgumentNullException(nameof(scope));

    public Task SnapshotAsync(string viewId, string exportId, string? batesRange, CancellationToken cancellationToken = default)
        => _scope.GetRequiredService<IRedactionResolutionService>()
            .SnapshotAtExportAsync(viewId, exportId, batesRange, cancellationToken);
}
