namespace WeltaVio.Service.Models;

/// <summary>
/// Audit trail for destructive iOS operations detected during extraction.
///
/// Purpose: When diffing the extraction against a previous version, WeltaVio may
/// discover that iOS has deleted (or otherwise modified) message rows. Rather than
/// silently discard that information, every detected change is recorded here so the
/// user and support team can see exactly what happened and when.
///
/// Two relationships are possible:
/// 1. A new extraction finds that a message existed in the previous extraction but is
///    no longer present or has been altered (Updated, Replaced).
/// 2. A duplicate extraction finds that a message was present in an earlier extraction
///    and is absent or different in the current one, and WeltaVio is preserving the
///    older row while recording that the iOS data changed.
/// </summary>
public class DeletionAuditEntry
{
    /// <summary>
    /// Unique identifier for this audit entry.
    /// </summary>
    public required string AuditId { get; init; }

    /// <summary>
    /// The message identifier affected by the change.
    /// </summary>
    public required string MessageId { get; init; }

    /// <summary>
    /// The type of destructive change that was detected.
    ///
    /// "Updated":
    /// The message row was deleted from the current extraction. The data from a previous
    /// extraction still exists in WeltaVio's database.
    ///
    /// "Replaced":
    /// The message row was modified in the current extraction, replacing the older value.
    /// </summary>
    public required string Operation { get; init; }

    /// <summary>
    /// The device UDID, when applicable.
    /// </summary>
    public string? DeviceUdid { get; init; }

    /// <summary>
    /// When the destructive change was detected.
    /// </summary>
    public DateTime DetectedAt { get; init; } = DateTime.UtcNow;
}
