/*
 * Copies an export's attachments into a media folder beside the output, or packages them into a
 * zip, along with PNG viewing copies for files that need one. BuildDerivativeCache converts those
 * files up front into a map keyed by source path. CopyAttachmentsAsync and the archive packager
 * both take that map. CopyAttachmentsAsync converts any file the map lacks. The cache and the copy
 * both walk the same MediaFileNamer rows, so their paths and names agree. PackageArchiveAsync has
 * the packager write a staged zip, moves it onto the name derived from the final PDF path, then
 * discards the PDF staging file.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Models.Export;
using WeltaVio.Export.Packaging;
using WeltaVio.Export.Rendering;

namespace WeltaVio.Export.Internal;

internal static class AttachmentArtifactWriter
{
    /// <summary>
    /// Allocates the dictionary only on the first successful conversion, so an export with no
    /// convertible files returns the shared empty instance. Example: three rows where one has a
    /// derivative name and converts gives a cache with one entry. Keys are case-insensitive local
    /// paths, which matches the lookup in CopyAttachmentsAsync.
    /// </summary>
    internal static IReadOnlyDictionary<string, byte[]> BuildDerivativeCache(ExportRequest request)
    {
        if (!request.Template.IncludeFullResAttachments)
            return DerivativeCacheDefaults.Empty;

        var mediaRows = MediaFileNamer.ComputeWithDerivatives(ExportAttachmentFilter.ApplyMessageFilter(request));
        Dictionary<string, byte[]>? cache = null;
        foreach (var row in mediaRows)
        {
            string localPath = row.LocalFilePath;
            // A null derivative name means the file needs no PNG or its PNG name collided with one
            // already assigned, so there is nothing to convert.
            if (row.DerivativeArchiveName is null)
                continue;
            byte[]? pngBytes = ImageProcessingHelpers.DerivativeFileToPng(localPath);
            // A failed conversion is left out of the cache, so CopyAttachmentsAsync will attempt
            // it again on a cache miss.
            if (pngBytes is null)
                continue;
            if (cache is null)
                cache = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            cache[localPath] = pngBytes;
        }
        // The cast gives both operands of ?? the same read-only dictionary type.
        return (IReadOnlyDictionary<string, byte[]>?)cache ?? DerivativeCacheDefaults.Empty;
    }

    internal static async Task CopyAttachmentsAsync(
        ExportRequest request,
        IReadOnlyDictionary<string, byte[]> derivativeCache,
        CancellationToken cancellationToken)
    {
        // For a bare file name this is empty, so the media folder is created relative to the
        // current directory.
        string outputDirectory = Path.GetDirectoryName(request.OutputPath) ?? string.Empty;
        string mediaDir = Path.Combine(outputDirectory, "media");
        Directory.CreateDirectory(mediaDir);

        var mediaRows = MediaFileNamer.ComputeWithDerivatives(ExportAttachmentFilter.ApplyMessageFilter(request));
        foreach (var (localPath, archiveName, derivativeArchiveName) in mediaRows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var dest = Path.Combine(mediaDir, archiveName);
            // Both streams are disposed at the end of each iteration, even on continue, so only
            // one file pair is open at a time. File.Create overwrites an existing copy.
            await using var src = File.OpenRead(localPath);
            await using var dst = File.Create(dest);
            await src.CopyToAsync(dst, cancellationToken);

            if (derivativeArchiveName is null)
                continue;

            // On a cache hit the prebuilt bytes are used. A miss converts now, so passing the
            // empty default still works but costs one conversion per file.
            byte[]? pngBytes = derivativeCache.TryGetValue(localPath, out var cached)
                ? cached
                : ImageProcessingHelpers.DerivativeFileToPng(localPath);
            if (pngBytes is null)
                continue;

            var derivativePath = Path.Combine(mediaDir, derivativeArchiveName);
            await File.WriteAllBytesAsync(derivativePath, pngBytes, cancellationToken);
        }
    }

    /// <summary>
    /// pdfPath is the PDF staging file and finalPdfPath the published PDF. The zip name is derived
    /// from the latter.
    /// </summary>
    internal static async Task PackageArchiveAsync(
        IArchivePackager archivePackager,
        ILogger logger,
        Core.Infrastructure.AtomicFileWriter atomicFileWriter,
        ExportRequest request,
        string pdfPath,
        string finalPdfPath,
        int totalPages,
        IReadOnlyDictionary<string, byte[]> derivativeCache,
        IProgress<ExportProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new ExportProgress
        {
            Phase = Core.Models.Enums.ExportPhase.Clone,
            CurrentPage = totalPages,
            EstimatedTotalPages = totalPages,
            Percentage = 80.0,
            StatusMessage = "Packaging archive…"
        });

        // Relays each packager message at a fixed 85%. Progress<T> posts to any captured
        // synchronization context, so these reports can arrive after this method returns.
        var archiveProgress = new Progress<string>(msg =>
        {
            progress?.Report(new ExportProgress
            {
                Phase = Core.Models.Enums.ExportPhase.Clone,
                CurrentPage = totalPages,
                EstimatedTotalPages = totalPages,
                Percentage = 85.0,
                StatusMessage = msg
            });
        });

        // With full-resolution attachments off, the packager gets an empty attachment list.
        var attachmentsForArchive = request.Template.IncludeFullResAttachments
            ? ExportAttachmentFilter.ApplyMessageFilter(request)
            : Array.Empty<ExportAttachmentInfo>();

        // Package into a staging .zip, then atomic-move with fsync at the
        // canonical .zip path. The renderer's PDF was already atomic-moved
        // and the staging file removed; same discipline applies here.
        string stagedZipPath = await archivePackager.PackageAsync(
            finalPdfPath, request.Chat.DisplayName, attachmentsForArchive, archiveProgress, cancellationToken, derivativeCache, pdfPath);
        string zipPath = ArchivePackager.DeriveZipPath(finalPdfPath);
        try
        {
            await atomicFileWriter
                .AtomicMoveAsync(stagedZipPath, zipPath, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Discard swallows its own errors, so the move failure is what the caller sees.
            ExportStagingPath.Discard(stagedZipPath);
            throw;
        }

        // PDF staging file is removed by the move; defensive discard handles
        // the cancellation race where move started but didn't complete.
        ExportStagingPath.Discard(pdfPath);
        logger.LogInformation("Archive created: {ZipPath}", zipPath);
    }
}
