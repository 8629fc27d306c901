/*
 * Groups a Udid, a source key, and the output format and size to produce.
 */
using WeltaVio.Data.Models;

namespace WeltaVio.Service.Thumbnails;

public sealed record ThumbnailRequest(
    string Udid,
    ThumbnailKey Key,
    ThumbnailFormat Format,
    ThumbnailSize Size);
