using QuestPDF.Infrastructure;

namespace WeltaVio.Export.Internal;

// Document metadata for a PDF merged from several QuestPDF documents.
internal static class MergedPdfMetadata
{
    /// <summary>
    /// A blank or whitespace licensee name falls back to "WeltaVio" as author; the creation date is
    /// UTC.
    /// </summary>
    internal static DocumentMetadata Build(string title, string licenseeName)
    {
        return new DocumentMetadata
        {
            Title = title,
            Author = string.IsNullOrWhiteSpace(licenseeName) ? "WeltaVio" : licenseeName,
            CreationDate = DateTime.UtcNow
        };
    }
}
