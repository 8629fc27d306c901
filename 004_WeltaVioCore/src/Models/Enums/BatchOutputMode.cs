#nullable enable

namespace WeltaVio.Core.Models.Enums;

/// <summary>
/// Batch output structure. Combined: each chat contributes a bookmark entry inside one PDF. Separate: each chat exports to its own PDF inside a single destination folder.
/// </summary>
public enum BatchOutputMode
{
    /// <summary>
    /// Combined yields one PDF with bookmarks per chat; Separate yields one PDF per chat in one
    /// folder.
    /// </summary>
    CombinedPdf,
    SeparatePdfs,
    Combined = CombinedPdf, Separate = SeparatePdfs
}
