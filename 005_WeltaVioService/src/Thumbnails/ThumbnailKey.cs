/*
 * Names the source a thumbnail is drawn from as one of several nested record cases, each holding
 * only the identifiers its case needs. Records compare by value, so keys with equal fields are
 * equal.
 */
using WeltaVio.Data.Models;

namespace WeltaVio.Service.Thumbnails;

public abstract record ThumbnailKey
{
    public sealed record Attachment(string AttachmentId) : ThumbnailKey;
    public sealed record GenmojiAttachment(string AttachmentId) : ThumbnailKey;
    public sealed record ReactionGlyph(string Glyph) : ThumbnailKey;
    public sealed record Video(string AttachmentId) : ThumbnailKey;
    public sealed record LinkPreview(string MessageId) : ThumbnailKey;
    /// <summary>
    /// This is the only case that holds two values, and both must match for two keys to be equal.
    /// </summary>
    public sealed record BalloonImage(string MessageGuid, string BundleId) : ThumbnailKey;
    public sealed record VCardPhoto(string AttachmentId) : ThumbnailKey;
    public sealed record AvatarPhoto(string ContactId) : ThumbnailKey;
}
