/*
 * Extends the string-keyed PreviewCacheEntry cache with a Store call that takes a device UDID, PDF
 * bytes, page count, an optional request key and an optional link-target map, plus lookup by
 * request key.
 */
using System;
using System.Collections.Generic;
using WeltaVio.Service.Caching;

namespace WeltaVio.Service.Export;

/// <summary>
/// Abstraction over the preview render cache.
/// </summary>
public interface IPreviewRenderCache : ICache<string, PreviewCacheEntry>
{
    string Store(
        string deviceUdid,
        ReadOnlyMemory<byte> pdfBytes,
        int pageCount,
        string? requestKey = null,
        IReadOnlyDictionary<string, string>? attachmentIdsByLinkTarget = null);

    bool TryGetByRequest(string requestKey, out PreviewCacheEntry? entry);
}
