namespace WeltaVio.Core.Constants;

/// <summary>
/// SHA-1 file IDs of iOS backup components inside iTunes/Apple Devices backup directory.
/// Hardcoded by iOS itself. Used to locate backup files by their internal identifier.
/// </summary>
public static class IOSBackupFileIds
{
    /// <summary>
    /// chat.db - The iOS Messages database file ID in the backup.
    /// This is an immutable hash that uniquely identifies the chat.db file.
    /// </summary>
    public const string ChatStorage = "3d0d7e5fb2ce288813306e4d4636395e047a3d28";

    /// <summary>
    /// AddressBook.sqlitedb - Contact information database file ID in the backup.
    /// This is an immutable hash that uniquely identifies the AddressBook.sqlitedb file.
    /// </summary>
    public const string AddressBook = "31bb7ba8914766d4ba40d6dfb6113c8b614be442";

    /// <summary>
    /// AddressBookImages.sqlitedb — contact photo BLOB store. The extraction resolves this
    /// file ID, copies it, and extracts ZADDRESSBOOKIMAGE.ZDATA into ContactAddressBookImage.
    /// Absent/empty on backups that genuinely have no address-book photos.
    /// </summary>
    public const string AddressBookImages = "cd6702cea29fe89cf280a76794405adb17f9a0ee";

    /// <summary>
    /// CallHistory.storedata — the modern (iOS 8+) per-call call-history database,
    /// canonical MobileSync cryptTemplate hash. CallHistoryExtractionService resolves this file ID
    /// (AFTC → manifest.db → structural guard), stages it into the WeltaVio temp dir, decrypts
    /// it, and folds its location + service-provider rows into ContactMetadata (data-owner-only).
    /// </summary>
    public const string CallHistory = "5a4935c78a5255723f707230a451d79c540d2741";
}
