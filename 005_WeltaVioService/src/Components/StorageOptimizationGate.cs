/*
 * Allows a storage sweep only when the context's manifest path names an existing file.
 */
using System.IO;

namespace WeltaVio.Service.Components;

internal sealed class StorageOptimizationGate
{
    public bool ShouldSweep(StorageOptimizationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Gate condition: Manifest.db must exist
        return File.Exists(context.ManifestPath);
    }
}
