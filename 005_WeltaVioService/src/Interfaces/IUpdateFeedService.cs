using WeltaVio.Core.Models;

namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Result of a manifest poll against the update feed.
/// </summary>
/// <param name="Manifest">The manifest.</param>
/// <param name="ETag">
/// The <c>ETag</c> the server returned for the manifest, or <c>null</c>.
/// </param>
public readonly record struct UpdateFeedResult(UpdateManifest Manifest, string? ETag);

/// <summary>
/// Thrown when a manifest cannot be fetched or parsed.
/// </summary>
public class UpdateFeedException : Exception
{
    /// <inheritdoc cref="UpdateFeedException(string, Exception?)"/>
    public UpdateFeedException(string message)
        : base(message)
    {
    }

    /// <inheritdoc cref="Exception(string?, Exception?)"/>
    public UpdateFeedException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Thrown when a manifest's signature envelope is invalid.
/// </summary>
public class ManifestSignatureException : Exception
{
    /// <inheritdoc cref="ManifestSignatureException(string, Exception?)"/>
    public ManifestSignatureException(string message)
        : base(message)
    {
    }

    /// <inheritdoc cref="Exception(string?, Exception?)"/>
    public ManifestSignatureException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }
}
