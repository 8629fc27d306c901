/*
 * Packages an exported PDF and its full-res media into a ZIP: CollectMediaFiles asks
 * MediaFileNamer for archive names and builds the manifest entries, then WriteArchiveAsync writes
 * the PDF, each media file with any PNG derivative, and finally manifest.json. The archive is
 * written to a staging path derived from the final ZIP name, and that staging path is what gets
 * returned. If writing fails, the partial staged file is discarded and the exception rethrown.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Models.Export;
using WeltaVio.Export.Internal;
using WeltaVio.Export.Rendering;

namespace WeltaVio.Export.Packaging;

/// <summary>
/// Creates the ZIP archive containing the PDF and all media files.
/// </summary>
public sealed class ArchivePackager : IArchivePackager
{
    /// <summary>
    /// Output is indented for readability; the manifest records' JsonPropertyName attributes fix
    /// their names, so the camel-case policy does not change them.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Derives the ZIP path from a PDF path by replacing the extension.
    /// </summary>
    public static string DeriveZipPath(string pdfPath)
    {
        // For example "out/chat.pdf" becomes "out/chat.zip"; a null directory falls back to empty,
        // leaving just the file name.
        string baseName = Path.GetFileNameWithoutExtension(pdfPath);
        return Path.Combine(Path.GetDirectoryName(pdfPath) ?? string.Empty, baseName + ".zip");
    }

    /// <inheritdoc />
    public async Task<string> PackageAsync(
        string pdfPath,
        string chatName,
        IReadOnlyList<ExportAttachmentInfo> attachments,
        IProgress<string>? phase,
        CancellationToken ct,
        IReadOnlyDictionary<string, byte[]>? derivativeCache = null,
        string? pdfSourcePath = null)
    {
        string pdfFileName = Path.GetFileName(pdfPath);
        // The archive entry is named after pdfPath, but its bytes may come from a separate
        // pdfSourcePath.
        string pdfBytesPath = pdfSourcePath ?? pdfPath;
        string finalZip = DeriveZipPath(pdfPath);
        // finalZip only seeds the staging path; the staged path is the one written and returned.
        string zipPath = ExportStagingPath.For(finalZip);
        ct.ThrowIfCancellationRequested();

        phase?.Report("Packaging archive…");

        List<ArchiveMediaEntry> manifestEntries = [];
        // Fills manifestEntries as a side effect, before anything is written.
        List<(string FilePath, string ZipEntryName, string? DerivativeZipEntryName)> mediaFiles =
            CollectMediaFiles(attachments, manifestEntries);

        try
        {
            await WriteArchiveAsync(
                zipPath, pdfBytesPath, pdfFileName, chatName, mediaFiles, manifestEntries, derivativeCache, ct)
                .ConfigureAwait(false);
        }
        catch
        {
            // Discard the partially written staged ZIP.
            ExportStagingPath.Discard(zipPath);
            // Cancellation also lands here, so a cancelled run leaves no staged ZIP behind.
            throw;
        }

        return zipPath;
    }

    /// <summary>
    /// Streams the archive straight to <paramref name="zipPath"/> with the PDF stored and
    /// <paramref name="mediaFiles"/> streamed in via <c>CreateEntryFromFile</c>, followed by
    /// any PNG derivatives and the manifest.
    /// </summary>
    private static async Task WriteArchiveAsync(
        string zipPath,
        string pdfBytesPath,
        string pdfFileName,
        string chatName,
        List<(string FilePath, string ZipEntryName, string? DerivativeZipEntryName)> mediaFiles,
        List<ArchiveMediaEntry> mediaEntries,
        IReadOnlyDictionary<string, byte[]>? derivativeCache,
        CancellationToken ct)
    {
        // The archive is declared after the stream, so it is disposed first and writes its central
        // directory before the stream closes.
        await using FileStream stream = new FileStream(
            zipPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 65536,
            useAsync: true);
        using System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(
            stream,
            System.IO.Compression.ZipArchiveMode.Create,
            leaveOpen: false);

        // The PDF is the first entry, stored without compression.
        archive.CreateEntryFromFile(pdfBytesPath, pdfFileName, System.IO.Compression.CompressionLevel.NoCompression);

        ct.ThrowIfCancellationRequested();

        foreach ((string filePath, string entryName, string? derivZipEntry) in mediaFiles)
        {
            ct.ThrowIfCancellationRequested();
            // Media is stored uncompressed under the media/ folder.
            _ = archive.CreateEntryFromFile(
                filePath, "media/" + entryName, System.IO.Compression.CompressionLevel.NoCompression);

            if (derivZipEntry is null)
            {
                continue;
            }

            // A cached PNG keyed by the source path is preferred; otherwise the file is converted
            // now. A null result from either source means no derivative entry is written.
            byte[]? pngData =
                derivativeCache is not null && derivativeCache.TryGetValue(filePath, out byte[]? cached)
                    ? (byte[]?)cached
                    : ImageProcessingHelpers.DerivativeFileToPng(filePath);
            if (pngData is null)
            {
                continue;
            }

            System.IO.Compression.ZipArchiveEntry derivativeEntry = archive.CreateEntry(
                "media/" + derivZipEntry, System.IO.Compression.CompressionLevel.NoCompression);
            await using Stream derivativeStream = derivativeEntry.Open();
            await derivativeStream.WriteAsync(pngData, ct);
        }

        string manifestJson = JsonSerializer.Serialize(
            new ArchiveManifest
            {
                ExportDate = DateTime.UtcNow.ToString("O"),
                ChatName = chatName,
                PdfFileName = pdfFileName,
                MediaFiles = mediaEntries,
            },
            SerializerOptions);

        // The manifest is written last, after all media, and is the only compressed entry.
        System.IO.Compression.ZipArchiveEntry manifestEntry = archive.CreateEntry(
            "manifest.json", System.IO.Compression.CompressionLevel.Optimal);
        await using Stream manifestStream = manifestEntry.Open();
        // The writer is disposed before the entry stream, flushing the JSON into the entry.
        await using var writer = new StreamWriter(manifestStream);
        await writer.WriteAsync(manifestJson);
    }

    private static List<(string FilePath, string ZipEntryName, string? DerivativeZipEntryName)>
        CollectMediaFiles(
            IReadOnlyList<ExportAttachmentInfo> attachments,
            List<ArchiveMediaEntry> manifestEntries)
    {
        List<(string FilePath, string ZipEntryName, string? DerivativeZipEntryName)> mediaFiles =
            MediaFileNamer.ComputeWithDerivatives(attachments);

        // Attachments sharing a path under a case-insensitive comparison map to the first of
        // them.
        Dictionary<string, ExportAttachmentInfo> attByPath = attachments
            .Where(a => !string.IsNullOrEmpty(a.LocalFilePath))
            .GroupBy(a => a.LocalFilePath!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.First(),
                StringComparer.OrdinalIgnoreCase);

        // Only media files whose path matches an attachment get a manifest entry; derivative names
        // are not listed.
        foreach ((string filePath, string entryName, string? _) in mediaFiles)
        {
            if (attByPath.TryGetValue(filePath, out ExportAttachmentInfo? att))
            {
                // For example, a null FileName with path "x/a.jpg" records "a.jpg".
                string originalName = att.FileName ?? Path.GetFileName(filePath) ?? "file";
                manifestEntries.Add(new ArchiveMediaEntry
                {
                    OriginalFileName = originalName,
                    MimeType = att.MimeType ?? "application/octet-stream",
                    ArchivePath = "media/" + entryName,
                });
            }
        }

        return mediaFiles;
    }
}
