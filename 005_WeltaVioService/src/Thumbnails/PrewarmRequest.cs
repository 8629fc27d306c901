/*
 * Immutable record carrying one chat's thumbnail prewarm parameters; ordering defaults to
 * NewestFirst.
 */
using WeltaVio.Core.Models;

namespace WeltaVio.Service.Thumbnails;

public sealed record PrewarmRequest(
    string Udid,
    string ChatId,
    ThumbnailFormat Format,
    ThumbnailSize Size,
    int MaxCount,
    string OrderBy = "NewestFirst");
