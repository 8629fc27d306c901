namespace WeltaVio.Core.Infrastructure;

/// <summary>The storage surfaces a product composes.</summary>
public enum StorageSurface
{
    /// <summary>
    /// Values are fixed numbers, as surfaces may be stored or matched by value.
    /// </summary>
    Backups = 0,
    Databases = 1,
    Reports = 2,
    Logs = 3,
    Attachments = 4,
    Thumbnails = 5
}
