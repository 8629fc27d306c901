namespace WeltaVio.Core.Models;

/// <summary>
/// A device registered for automatic POST-EXTRACTION-DELIVERY. Device state is ephemeral
/// (never stored); this is OWNERSHIP — which iPhone belongs to which user (and to whom the
/// pipeline delivers). <see cref="OwnerSid"/> is the authoritative identity (from Negotiate);
/// <see cref="OwnerUsername"/> is a display copy. <see cref="BackupPath"/> is the master DB
/// folder the pipeline reads. A future login reclaims a device by username re-match (admin).
/// </summary>
public class DeviceRegistration
{
    /// <summary>
    /// All four required members must be set at construction; the object initializer fails to
    /// compile without them.
    /// </summary>
    public required string DeviceUdid { get; init; }
    public required string OwnerUsername { get; init; }
    /// <summary>
    /// Ownership checks should compare this SID; OwnerUsername can drift from it.
    /// </summary>
    public required string OwnerSid { get; init; }
    public required string BackupPath { get; init; }
    public string? DeviceName { get; init; }
    public string? DeviceModel { get; init; }
    public string? ProductVersion { get; init; }
    /// <summary>
    /// New registrations opt in to automatic backup unless set otherwise.
    /// </summary>
    public bool AutoBackupEnabled { get; init; } = true;
    /// <summary>
    /// Null until a first backup time is recorded.
    /// </summary>
    public DateTime? LastBackupTime { get; init; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; init; } = DateTime.UtcNow;
}
