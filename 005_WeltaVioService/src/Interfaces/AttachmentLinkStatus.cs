namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Outcome of linking one attachment file from a backup.
/// </summary>
public enum AttachmentLinkStatus
{
    /// <summary>
    /// Attachment file copied or linked out of the backup into the archive.
    /// </summary>
    Linked = 0,
    NotInManifest = 1,
    MissingFromDisk = 2,
    Skipped = 3,
}
