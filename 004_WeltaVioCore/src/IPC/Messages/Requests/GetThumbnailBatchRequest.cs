using System;
using System.Collections.Generic;
using WeltaVio.Core.Attributes;

namespace WeltaVio.Core.IPC.Messages.Requests;

/// <summary>
/// Looks up N <c>(AttachmentId + Format + MaxWidth + MaxHeight)</c> tuples in a single round trip
/// and returns host-local file paths for the encoded bytes that the cache resolves. Cold entries
/// return <c>status="pending"</c> and the client polls; a chat-list page that needs 40 thumbnails
/// and is 39 hits + 1 miss collapses to one round trip plus one warm poll instead of 40 round
/// trips.
/// </summary>
[MessageContract(ResponseType = typeof(GetThumbnailBatchResponse))]
public class GetThumbnailBatchRequest : DeviceQueryRequest
{
    /// <summary>
    /// Items to look up. Maximum count is enforced server-side
    /// (<c>ThumbnailBatchHandler.MaxItemsPerRequest</c>). Empty list is valid and returns an empty
    /// response.
    /// </summary>
    public required IReadOnlyList<ThumbnailBatchItem> Items { get; init; }
}

/// <summary>
/// One slot in a batched thumbnail request. Two shared surfaces — chat-list previews and
/// attachment thumbnails — but only the latter has true stable identity (chat previews rotate
/// while the chat's last message changes); the kind discriminator lets the handler pick the
/// right Core-cache key builder.
/// </summary>
public sealed record ThumbnailBatchItem(
    string AttachmentId,
    string Format,
    int MaxWidth,
    int MaxHeight,
    string Kind = "attachment");

/// <summary>
/// Per-item outcome. Items that hit the cache return a host-local
/// <c>filePath</c> alongside the original <c>attachmentId</c>; cold or decode-pending items
/// return <c>status="pending"</c> with no path. Items that fail decode return an empty
/// <c>status="missing"</c>; items rejected for input/IO reasons return <c>status="error"</c>.
/// The client polls <c>pending</c> entries one-by-one with the existing single-thumbnail RPC,
/// which is cheap now that the cache is warm.
/// </summary>
[MessageContract]
public class GetThumbnailBatchResponse : ResponseBase
{
    /// <summary>
    /// Never null; an empty request list gives an empty array here.
    /// </summary>
    public IReadOnlyList<ThumbnailBatchResult> Results { get; init; } = Array.Empty<ThumbnailBatchResult>();
}

/// <param name="FilePath">Absolute path to a host-local encoded thumbnail image. Populated only
/// when <see cref="Status"/> is <c>"cached"</c>; the client renders this path instead of the
/// original full attachment.</param>
/// <param name="Status">
/// Per-item outcome discriminator: <c>"cached"</c>, <c>"pending"</c>, <c>"missing"</c> or
/// <c>"error"</c>.
/// </param>
public sealed record ThumbnailBatchResult(
    string AttachmentId,
    string? FilePath,
    string Status);
