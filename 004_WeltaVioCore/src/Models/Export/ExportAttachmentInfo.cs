/*
 * Describes one exported attachment, linked to its message by MessageId; apart from the two IDs
 * every property is optional, and FileSize is zero when unset.
 */
namespace WeltaVio.Core.Models.Export;

public class ExportAttachmentInfo
{
    public required string AttachmentId { get; init; }
    public required string MessageId { get; init; }

    public string? FileName { get; init; }
    public string? MimeType { get; init; }
    public long FileSize { get; init; }
    public string? LocalFilePath { get; init; }
    public string? Sha256Hash { get; init; }
    public byte[]? RawBytes { get; init; }
    public int? DurationSeconds { get; init; }

    /// <summary>
    /// Path to a pre-generated thumbnail
    /// </summary>
    public string? ThumbnailPath { get; init; }
}
