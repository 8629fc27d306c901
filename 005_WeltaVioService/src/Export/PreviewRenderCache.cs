using System.Collections.Concurrent;
using WeltaVio.Service.Caching;

namespace WeltaVio.Service.Export;

/// <summary>
/// A generated preview held across requests, keyed by an opaque <c>previewId</c>,
/// so pages can be rendered from that id rather than re-rendering the PDF.
/// </summary>
/// <remarks>
/// Entries are immutable. A regenerated preview is a new entry under the same
/// request key, so the cache never serves two different PDFs for one id.
/// </remarks>
public sealed record PreviewCacheEntry(
    string PreviewId,
    string DeviceUdid,
    ReadOnlyMemory<byte> PdfBytes,
    int PageCount,
    DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Resolved link targets → stored attachment ids for this preview.
    /// </summary>
    public IReadOnlyDictionary<string, string> AttachmentIdsByLinkTarget { get; init; }
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

public interface IPreviewRenderCache : ICache<string, PreviewCacheEntry>
{
    /// <summary>Stores <c>pdfBytes</c> and returns the new preview's opaque id.</summary>
    string Store(
        string deviceUdid,
        ReadOnlyMemory<byte> pdfBytes,
        int pageCount,
        string? requestKey = null,
        IReadOnlyDictionary<string, string>? attachmentIdsByLinkTarget = null);

    /// <summary>Looks up a live preview by the <c>previewId</c> that was returned to the caller.</summary>
    bool TryGet(string previewId, out PreviewCacheEntry entry);

    /// <summary>
    /// Looks up the live preview generated under a given request key, so a
    /// just-generated preview can be reused rather than rendered twice.
    /// </summary>
    bool TryGetByRequest(string requestKey, out PreviewCacheEntry entry);
}

/// <summary>
/// Bounded, time-limited cache of previews built on
/// <see cref="MemoryCache{TKey,TValue}"/>, capped at <see cref="MaxEntries"/>
/// entries that live for <see cref="TimeToLive"/>.
/// </summary>
public sealed class PreviewRenderCache : MemoryCache<string, PreviewCacheEntry>, IPreviewRenderCache
{
    /// <summary>
    /// The entry cap.
    /// </summary>
    internal const int MaxEntries = 20;

    /// <summary>
    /// 10 minutes.
    /// </summary>
    internal static readonly TimeSpan TimeToLive = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Request key to preview id. A repeated key is overwritten, so it always points at the newest
    /// preview; the older preview stays reachable by its own id until it expires.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _previewIdsByRequest =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Ordinal keys match the GUID strings produced by Store.
    /// </summary>
    public PreviewRenderCache(TimeProvider? timeProvider = null)
        : base(nameof(PreviewRenderCache), timeProvider ?? TimeProvider.System, TimeToLive,
               MaxEntries, StringComparer.Ordinal)
    {
    }

    public string Store(
        string deviceUdid,
        ReadOnlyMemory<byte> pdfBytes,
        int pageCount,
        string? requestKey = null,
        IReadOnlyDictionary<string, string>? attachmentIdsByLinkTarget = null)
    {
        // A fresh GUID per call means storing never replaces an existing entry.
        var previewId = Guid.NewGuid().ToString();

        Set(previewId, new PreviewCacheEntry(
            previewId,
            deviceUdid ?? string.Empty,
            pdfBytes,
            pageCount,
            TimeProvider.GetUtcNow())
        {
            AttachmentIdsByLinkTarget =
                attachmentIdsByLinkTarget ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
        });

        // Null or empty request keys are not indexed, so such previews are reachable only by id.
        if (!string.IsNullOrEmpty(requestKey))
            _previewIdsByRequest[requestKey] = previewId;

        return previewId;
    }

    public bool TryGetByRequest(string requestKey, out PreviewCacheEntry entry)
    {
        entry = null!;
        if (string.IsNullOrEmpty(requestKey) || !_previewIdsByRequest.TryGetValue(requestKey, out var previewId))
            return false;

        // The map can outlive the entry; a stale mapping is dropped here.
        if (!TryGet(previewId, out entry))
        {
            // Removes only if the key still maps to this id, so a newer preview stored
            // concurrently under the same key is kept.
            _previewIdsByRequest.TryRemove(new KeyValuePair<string, string>(requestKey, previewId));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Scans all mappings since the map is keyed by request, not by preview id; cost grows with the
    /// number of request keys.
    /// </summary>
    protected override void OnEvicted(string previewId, PreviewCacheEntry entry)
    {
        foreach (var kvp in _previewIdsByRequest)
        {
            if (string.Equals(kvp.Value, previewId, StringComparison.Ordinal))
                _previewIdsByRequest.TryRemove(kvp);
        }
    }
}
