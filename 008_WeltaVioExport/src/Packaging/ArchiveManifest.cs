/*
 * Defines the manifest.json written into the export ZIP: one record naming the export date, chat
 * and PDF file, plus a list of entries that pair each packaged media file's original name and MIME
 * type with its path inside the archive.
 */
using System.Text.Json.Serialization;

namespace WeltaVio.Export.Packaging;

/// <summary>
/// ZIP <c>manifest.json</c> describing the packaged PDF and media files.
/// </summary>
public record ArchiveManifest
{
    [JsonPropertyName("exportDate")]
    public string ExportDate { get; init; } = string.Empty;

    [JsonPropertyName("chatName")]
    public string ChatName { get; init; } = string.Empty;

    [JsonPropertyName("pdfFileName")]
    public string PdfFileName { get; init; } = string.Empty;

    [JsonPropertyName("mediaFiles")]
    public IReadOnlyList<ArchiveMediaEntry> MediaFiles { get; init; } = [];
}

public record ArchiveMediaEntry
{
    [JsonPropertyName("originalFileName")]
    public string OriginalFileName { get; init; } = string.Empty;

    [JsonPropertyName("mimeType")]
    public string MimeType { get; init; } = string.Empty;

    [JsonPropertyName("archivePath")]
    public string ArchivePath { get; init; } = string.Empty;
}
