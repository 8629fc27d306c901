namespace WeltaVio.Service.Caching;

/// <summary>
/// In-memory <see cref="ICache{TKey,TValue}"/> with a time to live per entry and an entry cap. When the
/// cap is reached, expired entries go first, then the least recently used one.
/// </summary>
public abstract class MemoryCache<TKey, TValue> : ICache<TKey, TValue> where TKey : notnull
{
    private readonly object _gate = new();
    private readonly Dictionary<TKey, Entry> _entries;
    private readonly TimeSpan _ttl;
    private readonly int _maxEntries;
    private long _hits;
    private long _misses;
    private long _evictions;
    private long _clock;

    protected MemoryCache(string name, TimeProvider timeProvider, TimeSpan ttl, int maxEntries, IEqualityComparer<TKey> comparer)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxEntries, 1);
        Name = name;
        TimeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _ttl = ttl;
        _maxEntries = maxEntries;
        _entries = new Dictionary<TKey, Entry>(comparer);
    }

    /// <summary>The clock that stamps and expires entries.</summary>
    protected TimeProvider TimeProvider { get; }

    public string Name { get; }

    public int Count
    {
        get { lock (_gate) return _entries.Count; }
    }

    public CacheCounters Counters =>
        new(Interlocked.Read(ref _hits), Interlocked.Read(ref _misses), Interlocked.Read(ref _evictions));

    public bool TryGet(TKey key, out TValue value)
    {
        List<(TKey, TValue)>? evicted = null;
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var entry))
            {
                if (entry.ExpiresAt > TimeProvider.GetUtcNow())
                {
                    entry.LastUse = ++_clock;
                    Interlocked.Increment(ref _hits);
                    value = entry.Value;
                    return true;
                }

                _entries.Remove(key);
                evicted = [(key, entry.Value)];
            }
        }

        Interlocked.Increment(ref _misses);
        NotifyEvicted(evicted);
        value = default!;
        return false;
    }

    public void Set(TKey key, TValue value)
    {
        var evicted = new List<(TKey, TValue)>();
        lock (_gate)
        {
            var now = TimeProvider.GetUtcNow();
            if (!_entries.ContainsKey(key) && _entries.Count >= _maxEntries)
            {
                foreach (var expired in _entries.Where(e => e.Value.ExpiresAt <= now).ToList())
                {
                    _entries.Remove(expired.Key);
                    evicted.Add((expired.Key, expired.Value.Value));
                }

                while (_entries.Count >= _maxEntries)
                {
                    var oldest = _entries.MinBy(e => e.Value.LastUse);
                    _entries.Remove(oldest.Key);
                    evicted.Add((oldest.Key, oldest.Value.Value));
                }
            }

            _entries[key] = new Entry(value, now + _ttl) { LastUse = ++_clock };
        }

        NotifyEvicted(evicted);
    }

    public bool Remove(TKey key)
    {
        Entry? entry;
        lock (_gate)
        {
            if (!_entries.Remove(key, out entry))
                return false;
        }

        OnEvicted(key, entry.Value);
        return true;
    }

    public void Clear()
    {
        lock (_gate) _entries.Clear();
    }

    /// <summary>Called outside the lock for each entry that expired, was pushed out by the cap, or was removed.</summary>
    protected virtual void OnEvicted(TKey key, TValue value)
    {
    }

    private void NotifyEvicted(List<(TKey Key, TValue Value)>? evicted)
    {
        if (evicted is null)
            return;
        foreach (var (key, value) in evicted)
        {
            Interlocked.Increment(ref _evictions);
            OnEvicted(key, value);
        }
    }

    private sealed class Entry(TValue value, DateTimeOffset expiresAt)
    {
        public TValue Value { get; } = value;
        public DateTimeOffset ExpiresAt { get; } = expiresAt;
        public long LastUse { get; set; }
    }
}
