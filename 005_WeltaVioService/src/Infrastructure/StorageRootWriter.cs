using WeltaVio.Core.Infrastructure;

namespace WeltaVio.Service.Infrastructure;

/// <summary>Persists a newly chosen storage root in the pointer file <see cref="StorageRoot.Resolve"/> reads.</summary>
public static class StorageRootWriter
{
    public static Task WriteAsync(string newRoot, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(newRoot);
        return new AtomicFileWriter().WriteAllTextAsync(StorageRoot.BootstrapPath, newRoot.Trim() + Environment.NewLine, cancellationToken);
    }
}
