namespace WeltaVio.Service.Caching;

/// <summary>
/// Hit, miss and eviction totals of one cache since it was created.
/// </summary>
public readonly record struct CacheCounters(long Hits, long Misses, long Evictions);
