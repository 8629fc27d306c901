namespace WeltaVio.Service.Thumbnails;

/// <summary>
/// Point-in-time hit/miss/decode-latency telemetry for the thumbnail cache, with
/// <see cref="ByKey"/> holding the counters per cache key.
/// </summary>
public sealed record ThumbnailMetrics(
    IReadOnlyDictionary<string, KeyMetrics> ByKey,
    long TotalDiskBytes);

/// <summary>Counters + decode-latency percentiles for one cache key.</summary>
public sealed record KeyMetrics(
    long Hits,
    long Misses,
    long DecodeFails,
    TimeSpan P50Decode,
    TimeSpan P95Decode,
    TimeSpan P99Decode);
