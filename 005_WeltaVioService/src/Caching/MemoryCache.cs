namespace WeltaVio.Service.Caching;

/// <summary>
/// In-memory cache with a time to live per entry and an entry cap; when the cap is passed the
/// least recently used entry is evicted. Expired entries are dropped when they are met.
/// </summary>
public abstract class MemoryCache<TKey, TValue> : ICache<TKey, TValue> where TKey : notnull
{
    private sealed record Entry(TKey Key, TValue Value, DateTimeOffset ExpiresAt);

    private readonly object _gate = new();
    private readonly Dictionary<TKey, LinkedListNode<Entry>> _entries;
    private readonly LinkedList<Entry> _recency = new();
    private readonly TimeSpan _ttl;
    private readonly int _maxEntries;
    private long _hits;
    private long _misses;
    private long _evictions;

    protected MemoryCache(string name, TimeProvider timeProvider, TimeSpan ttl, int maxEntries, IEqualityComparer<TKey> comparer)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxEntries, 1);
        Name = name;
        TimeProvider = timeProvider;
        _ttl = ttl;
        _maxEntries = maxEntries;
        _entries = new Dictionary<TKey, LinkedListNode<Entry>>(comparer);
    }

    protected TimeProvider TimeProvider { get; }

    public string Name { get; }

    public int Count
    {
        get { lock (_gate) return _entries.Count; }
    }

    public CacheCounters Counters => new(Interlocked.Read(ref _hits), Interlocked.Read(ref _misses), Interlocked.Read(ref _evictions));

    public bool TryGet(TKey key, out TValue value)
    {
        List<Entry>? expired = null;
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var node))
            {
                if (node.Value.ExpiresAt > TimeProvider.GetUtcNow())
                {
                    _recency.Remove(node);
                    _recency.AddFirst(node);
                    Interlocked.Increment(ref _hits);
                    value = node.Value.Value;
                    return true;
                }

                RemoveNode(node);
                expired = [node.Value];
            }
        }

        Interlocked.Increment(ref _misses);
        NotifyEvicted(expired);
        value = default!;
        return false;
    }

    public void Set(TKey key, TValue value)
    {
        var expired = new List<Entry>();
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var existing))
            {
                RemoveNode(existing);
            }

            var node = _recency.AddFirst(new Entry(key, value, TimeProvider.GetUtcNow() + _ttl));
            _entries[key] = node;
            while (_entries.Count > _maxEntries && _recency.Last is { } oldest)
            {
                RemoveNode(oldest);
                expired.Add(oldest.Value);
            }
        }

        NotifyEvicted(expired);
    }

    public bool Remove(TKey key)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var node)) return false;
            RemoveNode(node);
            return true;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
            _recency.Clear();
        }
    }

    /// <summary>Called after an entry left the cache because it expired or the cap was passed.</summary>
    protected virtual void OnEvicted(TKey key, TValue value)
    {
    }

    private void RemoveNode(LinkedListNode<Entry> node)
    {
        _recency.Remove(node);
        _entries.Remove(node.Value.Key);
    }

    private void NotifyEvicted(List<Entry>? evicted)
    {
        if (evicted is null) return;
        foreach (var entry in evicted)
        {
            Interlocked.Increment(ref _evictions);
            OnEvicted(entry.Key, entry.Value);
        }
    }
}
