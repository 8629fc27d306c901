using System;

namespace WeltaVio.Core.Models;

/// <summary>
/// Metadata about completed extraction work for incremental cleanup.
/// Used to resume interrupted extraction from the last valid checkpoint.
/// </summary>
public sealed class ExtractionMetadata
{
    /// <summary>
    /// Device UDID this extraction belongs to.
    /// </summary>
    public required string Udid { get; init; }

    /// <summary>
    /// Manifest.db file hash at time of extraction completion.
    /// </summary>
    public required string ManifestHash { get; init; }

    /// <summary>
    /// ChatStorage database file hash at time of extraction completion.
    /// </summary>
    public required string ChatStorageHash { get; init; }

    /// <summary>
    /// AddressBook database file hash (optional, may not exist in all backups).
    /// </summary>
    public required string AddressBookHash { get; init; }

    /// <summary>
    /// Timestamp when extraction completed.
    /// </summary>
    public required DateTime ExtractedAtUtc { get; init; }

    /// <summary>
    /// Total messages extracted in this run.
    /// </summary>
    public required long MessageCount { get; init; }

    /// <summary>
    /// Total conversations extracted in this run.
    /// </summary>
    public required int ConversationCount { get; init; }

    /// <summary>
    /// Total attachment records extracted in this run.
    /// </summary>
    public required int AttachmentCount { get; init; }
}
