namespace WeltaVio.Service.Extraction;

/// <summary>
/// Single source of truth for the attachments dump filename layout. Producers shape
/// cache keys and forward the path verbatim; nothing else needs to know how rowid is
/// mixed into the shareable leaf filename.
/// </summary>
internal static class AttachmentPathHelper
{
    public static string ComputeFileName(string? fileName, long rowId)
    {
        var name = fileName ?? $"attachment_{rowId}";
        // Removes every character that is invalid in a file name, so "a/b.jpg" becomes "ab.jpg" on
        // platforms where "/" is invalid.
        var safeName = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
        // A name made entirely of invalid characters or whitespace falls back to
        // "attachment_{rowId}".
        if (string.IsNullOrWhiteSpace(safeName))
            safeName = $"attachment_{rowId}";

        // Include rowid for uniqueness and to break the same-name-different-media collision chain:
        // a producer that emits the shareable leaf without this can dedup against an unrelated
        // attachment of the same name+size, leaving the cache pointing at a row with no file.
        var stem = Path.GetFileNameWithoutExtension(safeName);
        var ext = Path.GetExtension(safeName);
        // The rowId goes before the extension so the type is kept: "photo.jpg" with rowId 42 gives
        // "photo_42.jpg", and a null name gives "attachment_42_42".
        return $"{stem}_{rowId}{ext}";
    }

    public static string ComputeLocalPath(string attachmentsDir, string? fileName, long rowId)
    {
        return Path.Combine(attachmentsDir, ComputeFileName(fileName, rowId));
    }
}
