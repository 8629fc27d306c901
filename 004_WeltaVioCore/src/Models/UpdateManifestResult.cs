/*
 * Models an update-check outcome; the private constructor restricts subclasses to the three nested
 * cases, two of which carry the manifest.
 */
namespace WeltaVio.Core.Models;

public abstract record UpdateManifestResult
{
    private UpdateManifestResult() { }

    public sealed record UpToDate : UpdateManifestResult;

    public sealed record UpdateAvailable(UpdateManifest Manifest) : UpdateManifestResult;

    public sealed record UpdateAvailableButDeferred(UpdateManifest Manifest, DateTime DeferredUntilUtc) : UpdateManifestResult;
}
