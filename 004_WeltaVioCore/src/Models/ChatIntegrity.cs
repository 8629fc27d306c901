using WeltaVio.Core.ValueObjects;

namespace WeltaVio.Core.Models;

/// <summary>
/// Per-chat message counts from one audit, comparing the device source with what was extracted and
/// resolved.
/// </summary>
public sealed record ChatIntegrity
{
    public required string ChatId { get; init; }

    public required long IosSourceCount { get; init; }

    public required long ExtractedCount { get; init; }

    public required long ResolvedCount { get; init; }

    public required long UnresolvedCount { get; init; }

    public required long PlaceholderOnlyCount { get; init; }

    /// <summary>
    /// Count of extracted messages whose text is bundle content.
    /// </summary>
    public required long BundleContentCount { get; init; }

    /// <summary>
    /// Count of bundle-reaction rows that were filtered out.
    /// </summary>
    public required long FilteredReactionCount { get; init; }

    public required long FilteredReplyCount { get; init; }

    public required IntegrityStatus IntegrityStatus { get; init; }

    /// <summary>
    /// Time of the audit that produced these counts.
    /// </summary>
    public required DateTime LastAuditedAt { get; init; }

    public string? DisplayName { get; init; }
}
