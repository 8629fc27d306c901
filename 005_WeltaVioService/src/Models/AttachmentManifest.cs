namespace WeltaVio.Service.Models;

/// <summary>
/// Maps attachment file hashes to their relative paths in the backup directory.
/// Built from Manifest.db Files table (WHERE domain='MediaDomain' AND flags=1).
/// iOS backup paths are deterministic: subdir = first 2 chars of fileID.
/// </summary>
public sealed class AttachmentManifest
{
    /// <summary>
    /// Gets the mapping of fileHash → relative path (e.g., "9b/9b5e3e7f69...").
    /// </summary>
    public required Dictionary<string, string> FileHashToPath { get; init; }

    /// <summary>
    /// Gets the UTC timestamp when this manifest was created.
    /// </summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Gets the total number of attachments mapped.
    /// </summary>
    public int TotalAttachments => FileHashToPath.Count;

    /// <summary>
    /// Gets the total size in bytes of all attachments (for progress logging).
    /// </summary>
    public long TotalSizeBytes { get; init; }

    /// <summary>
    /// Gets the relative path for a file hash, or null if not found.
    /// </summary>
    public string? GetFilePath(string fileHash)
    {
        // Returns null, not an exception, for an unknown hash; lookups use the dictionary's own
        // key comparison.
        return FileHashToPath.TryGetValue(fileHash, out var path) ? path : null;
    }
}
