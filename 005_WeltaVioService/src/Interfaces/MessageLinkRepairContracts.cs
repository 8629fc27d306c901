namespace WeltaVio.Service.Interfaces;

/// <summary>
/// Outcome of linking one attachment to a local file.
/// </summary>
public readonly record struct AttachmentLinkResult(
    AttachmentLinkStatus Status,
    string? LocalPath = null)
{
    /// <summary>
    /// True only when the attachment is linked to a local file.
    /// </summary>
    public bool IsLinked => Status == AttachmentLinkStatus.Linked && !string.IsNullOrEmpty(LocalPath);
}

/// <summary>
/// Result of an integrity re-audit: the scan outcome and the affected chats.
/// </summary>
public readonly record struct IntegrityReAuditResult(
    int ScannedCount,
    int HealedCount,
    int RemainingUnresolvedCount,
    IReadOnlyCollection<string> AffectedChatIds);
