namespace WeltaVio.Core.Rendering;

/// <summary>
/// Attachment-thumbnail state as the writer wants the body to look. Populated by the extraction-phase bake; consumed by both the WPF chat-preview and PDF exporter.
/// </summary>
public enum ThumbnailStatus
{
    /// <summary>Editorial transform applied; bake wrote <c>file://_thumbs/{dpk}.jpg</c>.</summary>
    Ready,

    /// <summary>Source bytes not on the device — text-only stand-in.</summary>
    Unavailable,

    /// <summary>Source bytes present but could not be decoded (truncated HEIC, exotic video codec, xmp-only A/V group), or no orientation source is available.</summary>
    DecodeFailed,

    /// <summary>The body is awaiting bake completion before swapping out.</summary>
    Pending
}
