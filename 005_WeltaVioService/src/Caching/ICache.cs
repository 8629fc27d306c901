namespace WeltaVio.Service.Caching;

/// <summary>
/// The non-generic base of every targeted cache: the diagnostics/teardown surface a registry and the reset
/// path hold without needing each cache's generic type arguments.
/// </summary>
public interface ICache
{
    /// <summary>Human-readable identity for diagnostics (the owning surface's name).</summary>
    string Name { get; }

    /// <summary>Current number of cached entries; observable for diagnostics/tests.</summary>
    int Count { get; }

    /// <summary>
    /// Exposes the cache's counters for the diagnostics layer.
    /// </summary>
    CacheCounters Counters { get; }

    /// <summary>
    /// Drops every entry.
    /// </summary>
    void Clear();
}

/// <summary>
/// The shared cache abstraction, parameterized by key/value.
/// </summary>
public interface ICache<in TKey, TValue> : ICache
{
    /// <summary>Reads a live (non-expired) entry; returns false on absence or expiry.</summary>
    bool TryGet(TKey key, out TValue value);

    /// <summary>Inserts or replaces an entry.</summary>
    void Set(TKey key, TValue value);

    /// <summary>Removes one entry (e.g. selective invalidation); returns whether it existed.</summary>
    bool Remove(TKey key);
}
