namespace WeltaVio.Service.Thumbnails;

/// <summary>
/// Reasons for removing cached thumbnails. A closed <c>abstract record</c> family rather than an
/// enum because each reason carries its own payload (a disk cap vs. a device/chat pair).
/// </summary>
public abstract record EvictionPolicy
{
    /// <summary>Evict entries until total disk usage is under <see cref="MaxBytes"/>.</summary>
    /// <param name="MaxBytes">Disk cap, in bytes.</param>
    public sealed record EnforceDiskCap(long MaxBytes) : EvictionPolicy;

    /// <summary>Remove every cached size for one chat.</summary>
    /// <param name="Udid">The device the chat belongs to.</param>
    /// <param name="ChatId">The chat being deleted.</param>
    public sealed record CascadeChatDelete(string Udid, string ChatId) : EvictionPolicy;

    /// <summary>Remove cached entries for an attachment whose source no longer matches.</summary>
    /// <param name="Udid">The device.</param>
    /// <param name="AttachmentId">The attachment whose cached entries are evicted.</param>
    public sealed record SourceMismatch(string Udid, string AttachmentId) : EvictionPolicy;
}
