using System.Collections.Immutable;

namespace WeltaVio.Service.Thumbnails;

/// <summary>
/// Resolves an attachment thumbnail for a given <see cref="ThumbnailKey"/>.
/// </summary>
public interface IThumbnailService
{
    /// <summary>
    /// Returns a status rather than throwing when a thumbnail is unavailable or fails to decode.
    /// </summary>
    Task<ThumbnailResult> GetAsync(ThumbnailRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Background warm-up of a thumbnail ahead of display.
    /// </summary>
    Task PrewarmAsync(PrewarmRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Eviction sweep over the thumbnail cache.
    /// </summary>
    Task EvictAsync(EvictionPolicy policy, CancellationToken cancellationToken = default);
}
