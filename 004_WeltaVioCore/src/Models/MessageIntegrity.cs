namespace WeltaVio.Core.Models;

/// <summary>
/// Message-level integrity tracking record.
/// Records hash-chain verification results for individual messages.
/// Used to detect discontinuities in message history (gaps, duplicates, hash mismatches).
/// </summary>
public sealed record MessageIntegrity
{
    /// <summary>
    /// Unique message identifier from Messages table (primary key).
    /// </summary>
    public required string MessageId { get; init; }

    /// <summary>
    /// Chat ID this message belongs to (denormalized for efficient per-chat queries).
    /// </summary>
    public required string ChatId { get; init; }

    /// <summary>
    /// iOS GUID (ROWID as string) from backup - the trusted hash chain key.
    /// Null for messages without iOS_GUID populated (shouldn't occur in production).
    /// </summary>
    public string? IosGuid { get; init; }

    /// <summary>
    /// Data completeness status.
    /// - 'intact': No ghosting (resolvedText populated)
    /// - 'recovered': Ghosted message recovered from earlier iteration
    /// - 'unrecoverable': Ghosted message, no recovery available
    /// </summary>
    public required string Resolution { get; init; }

    /// <summary>
    /// Layout type used to parse this message (for future layout analysis).
    /// </summary>
    public string? LayoutFingerprint { get; init; }

    /// <summary>
    /// Optional diagnostic information (hash comparison details, parse errors, etc.).
    /// </summary>
    public string? DiagnosticNotes { get; init; }

    /// <summary>
    /// Best-effort timestamp of messages.date column (UTC, best-effort derivation).
    /// Used for chronological ordering of findings.
    /// </summary>
    public required DateTime DiscoveredAt { get; init; }

    /// <summary>
    /// App bundle ID for balloon extension messages (Apple Pay, Goodnotes, etc.).
    /// Populated from messages.balloon_bundle_id. Null for regular messages.
    /// </summary>
    public string? BalloonBundleId { get; init; }
}
