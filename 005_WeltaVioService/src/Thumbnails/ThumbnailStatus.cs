namespace WeltaVio.Service.Thumbnails;

public enum ThumbnailStatus
{
    Ready,
    Unavailable,
    /// <summary>
    /// Separate from Unavailable so a source that cannot be decoded is reported apart from a
    /// missing one.
    /// </summary>
    DecodeFailed,

    /// <summary>Names callers use for <see cref="Ready"/>.</summary>
    Ok = Ready,
    OK = Ready
}
