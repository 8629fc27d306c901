using System.Collections.Concurrent;
using System.Collections.Immutable;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Service.Thumbnails;

/// <summary>
/// Diagnostics surface for the thumbnail cache + decode path.
/// </summary>
public interface IThumbnailDiagnostics
{
    /// <summary>Snapshot of current counters.</summary>
    ThumbnailMetrics GetCurrent();

    /// <summary>
    /// Hit, miss and eviction counters are read back through GetCurrent as a snapshot.
    /// </summary>
    void RecordHit(ThumbnailKey key);
    void RecordMiss(ThumbnailKey key);
    void RecordDecodeFailed(ThumbnailKey key, string reason);
    void RecordDecodeDuration(ThumbnailKey key, TimeSpan duration);
    /// <summary>
    /// Takes bytes rather than a key because one sweep may evict many entries.
    /// </summary>
    void RecordEviction(long bytesEvicted);
}
