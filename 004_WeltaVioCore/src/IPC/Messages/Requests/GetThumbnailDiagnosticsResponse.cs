using System.Collections.Generic;
using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Per-(variant, kind) snapshot of the in-memory thumbnail diagnostics, plus the on-disk byte
/// total.
/// </summary>
[MessageContract]
public class GetThumbnailDiagnosticsResponse : ResponseBase
{
    /// <summary>Per-key counters keyed by <c>"&lt;variant&gt;/&lt;kind&gt;"</c> (e.g., <c>"jpeg/attachment"</c>, <c>"png/preview"</c>).</summary>
    public IReadOnlyDictionary<string, KeyMetricsDto> ByKey { get; init; } = null!;

    /// <summary>Total bytes the cache reports as occupying on disk for this UDID.</summary>
    public long TotalDiskBytes { get; init; }
}

/// <summary>
/// Decode latency percentiles, in milliseconds, for one variant/kind key.
/// </summary>
public class KeyMetricsDto
{
    /// <summary>
    /// Hits plus Misses gives the total lookups for the key; DecodeFails are counted apart from
    /// them.
    /// </summary>
    public long Hits { get; init; }
    public long Misses { get; init; }
    public long DecodeFails { get; init; }
    public double P50DecodeMs { get; init; }
    public double P95DecodeMs { get; init; }
    public double P99DecodeMs { get; init; }
}
