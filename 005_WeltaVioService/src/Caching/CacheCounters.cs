namespace WeltaVio.Service.Caching;

/// <summary>Hit, miss and eviction totals of one cache, as the diagnostics layer reads them.</summary>
public readonly record struct CacheCounters(long Hits, long Misses, long Evictions);
