/*
 * Collects thumbnail cache metrics per thumbnail kind and reports them as per-kind snapshots and
 * as aggregate cache counters. Each Record call maps the key's kind to a name and creates one
 * KeyMetricsSink per name on first use in a concurrent map, so callers on many threads need no
 * outer lock. Hit, miss and failure counts use interlocked increments, while decode durations go
 * into a fixed-size random sample guarded by a lock. GetCurrent combines the per-kind snapshots
 * with a recursive size walk of the cache directory, and eviction counts surface only through
 * Counters.
 */
using System.Collections.Concurrent;
using System.Linq;
using WeltaVio.Service.Caching;

namespace WeltaVio.Service.Thumbnails;

internal sealed class ThumbnailDiagnosticsService(string cacheRoot) : IThumbnailDiagnostics, ICache
{
    private readonly ConcurrentDictionary<string, KeyMetricsSink> _sinks = new();
    private long _totalEvictedBytes;
    private long _evictions;
    private readonly string _cacheRoot = cacheRoot;

    public string Name => "ThumbnailDiskCache";
    /// <summary>
    /// This is the number of distinct kind names seen so far, not the number of cached files, and
    /// it is at most nine because GetKeyName yields eight names plus "unknown".
    /// </summary>
    public int Count => _sinks.Count;
    public void Clear() { }

    public CacheCounters Counters
    {
        get
        {
            long totalHits = 0;
            long totalMisses = 0;
            // Totals are summed from separate per-sink reads with no common lock, so under
            // concurrent recording they are only a near-point-in-time view; each Snapshot call
            // also sorts that sink's duration sample.
            foreach (var sink in _sinks.Values)
            {
                var metrics = sink.Snapshot();
                totalHits += metrics.Hits;
                totalMisses += metrics.Misses;
            }

            return new CacheCounters(totalHits, totalMisses, Interlocked.Read(ref _evictions));
        }
    }

    public void RecordHit(ThumbnailKey key) => GetSink(key).RecordHit();
    public void RecordMiss(ThumbnailKey key) => GetSink(key).RecordMiss();
    public void RecordDecodeFailed(ThumbnailKey key, string reason) => GetSink(key).RecordDecodeFail();
    public void RecordDecodeDuration(ThumbnailKey key, TimeSpan duration) => GetSink(key).RecordDuration(duration);

    public void RecordEviction(long bytesEvicted)
    {
        Interlocked.Add(ref _totalEvictedBytes, bytesEvicted);
        Interlocked.Increment(ref _evictions);
    }

    public ThumbnailMetrics GetCurrent()
    {
        // Enumerating the ConcurrentDictionary while other threads add sinks does not throw, but a
        // sink added during the copy may or may not appear.
        var metrics = (IReadOnlyDictionary<string, KeyMetrics>)_sinks.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.Snapshot());

        long diskUsage = ComputeDiskUsage();

        return new ThumbnailMetrics(metrics, diskUsage);
    }

    private KeyMetricsSink GetSink(ThumbnailKey key)
    {
        string keyName = GetKeyName(key);
        return _sinks.GetOrAdd(keyName, _ => new KeyMetricsSink());
    }

    private static string GetKeyName(ThumbnailKey key) => key switch
    {
        ThumbnailKey.Attachment => "attachment",
        ThumbnailKey.GenmojiAttachment => "genmoji",
        ThumbnailKey.ReactionGlyph => "reactionglyph",
        ThumbnailKey.Video => "video",
        ThumbnailKey.LinkPreview => "linkpreview",
        ThumbnailKey.BalloonImage => "balloon",
        ThumbnailKey.VCardPhoto => "vcardphoto",
        ThumbnailKey.AvatarPhoto => "avatarphoto",
        _ => "unknown"
    };

    private long ComputeDiskUsage()
    {
        if (!Directory.Exists(_cacheRoot)) return 0;

        // Every subdirectory is walked, and index database files are left out so only thumbnail
        // payloads count.
        return Directory.EnumerateFiles(_cacheRoot, "*", SearchOption.AllDirectories)
            .Where(f => !f.EndsWith("_index.sqlite", StringComparison.OrdinalIgnoreCase))
            // Failure sentinels are not thumbnails; the service's own accounting skips them too.
            .Where(f => !ThumbnailService.IsFailSentinel(f))
            .Sum(f =>
            {
                // A file deleted between enumeration and this read, for example by a concurrent
                // eviction, counts as zero instead of failing the whole sum.
                try { return new FileInfo(f).Length; }
                catch { return 0L; }
            });
    }

    /// <summary>
    /// Holds the counters and the duration sample for one thumbnail kind.
    /// </summary>
    private sealed class KeyMetricsSink
    {
        private const int ReservoirCapacity = 256;

        private long _hits;
        private long _misses;
        private long _decodeFails;
        /// <summary>
        /// The array keeps at most 256 durations, while _reservoirCount counts every duration ever
        /// recorded and can exceed the array length.
        /// </summary>
        private readonly TimeSpan[] _reservoir = new TimeSpan[ReservoirCapacity];
        private int _reservoirCount;
        private readonly object _reservoirLock = new();
        private readonly Random _rng = new();

        public void RecordHit() => Interlocked.Increment(ref _hits);
        public void RecordMiss() => Interlocked.Increment(ref _misses);
        public void RecordDecodeFail() => Interlocked.Increment(ref _decodeFails);

        public void RecordDuration(TimeSpan duration)
        {
            // The lock also covers _rng, because Random is not safe for concurrent use.
            lock (_reservoirLock)
            {
                if (_reservoirCount < ReservoirCapacity)
                {
                    _reservoir[_reservoirCount++] = duration;
                }
                else
                {
                    // Once the sample is full, the new value replaces a random slot with
                    // probability 256/(seen+1); with 299 already seen, idx is drawn from 0..299
                    // and lands below 256 with chance 256/300.
                    int idx = _rng.Next(_reservoirCount + 1);
                    if (idx < ReservoirCapacity)
                    {
                        _reservoir[idx] = duration;
                    }
                    _reservoirCount++;
                }
            }
        }

        public TimeSpan Percentile(double p)
        {
            lock (_reservoirLock)
            {
                if (_reservoirCount == 0) return TimeSpan.Zero;
                
                int count = Math.Min(_reservoirCount, ReservoirCapacity);
                var sorted = _reservoir[..count].OrderBy(t => t).ToArray();
                // Nearest-rank index: with 256 samples and p=0.95, ceil(243.2)-1 gives 243, and
                // the clamp keeps p=0 from producing -1.
                int idx = (int)Math.Ceiling(p * count) - 1;
                return sorted[Math.Clamp(idx, 0, count - 1)];
            }
        }

        /// <summary>
        /// Each Percentile call locks and sorts on its own, so the three values may come from
        /// slightly different samples while recording continues.
        /// </summary>
        public KeyMetrics Snapshot() => new(
            Interlocked.Read(ref _hits),
            Interlocked.Read(ref _misses),
            Interlocked.Read(ref _decodeFails),
            Percentile(0.50),
            Percentile(0.95),
            Percentile(0.99)
        );
    }
}
