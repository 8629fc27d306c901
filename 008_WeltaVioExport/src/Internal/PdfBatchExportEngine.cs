/*
 * Exports several conversations as PDFs, either as one combined file or as one file per
 * conversation. ExportBatchAsync creates the output folder and picks a mode from OutputMode.
 * Combined mode builds each conversation's gated request, renders it in message chunks through
 * ChunkAndProbeRender, and merges every chunk into one document with continuous page numbers. It
 * then writes the bytes atomically, counts the pages and records one redaction snapshot per
 * conversation. Separate mode gives each conversation a unique sanitized file name in a
 * timestamped subfolder and hands its request to the injected single-export delegate. Both modes
 * return one ExportResult per conversation, in input order.
 */
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;
using WeltaVio.Core.Models.Intelligence;
using WeltaVio.Export.Documents;
using WeltaVio.Export.Manifest;
using WeltaVio.Export.RenderPlan;
using WeltaVio.Export.Rendering;

namespace WeltaVio.Export.Internal;

/// <summary>
/// Batch PDF export in two modes: one combined PDF, or one PDF file per conversation.
/// </summary>
internal sealed class PdfBatchExportEngine
{
    private readonly ILogger _logger;
    private readonly IRedactionSnapshotWriter _redactionSnapshotWriter;
    /// <summary>
    /// Called once per combined export, so every chunk shares one watermark decision.
    /// </summary>
    private readonly Func<bool> _shouldApplyFreeWatermark;
    private readonly Func<string> _resolveLicenseeName;
    /// <summary>
    /// Used only by separate mode, which passes null progress so that only the batch reports
    /// progress.
    /// </summary>
    private readonly Func<ExportRequest, IProgress<ExportProgress>?, CancellationToken, Task<ExportResult>> _singleExport;
    private readonly AtomicFileWriter _atomicFileWriter;

    /// <summary>
    /// Stores the injected collaborators and delegates unchanged; licensing and single-conversation
    /// export stay outside this class.
    /// </summary>
    internal PdfBatchExportEngine(
        ILogger logger,
        IRedactionSnapshotWriter redactionSnapshotWriter,
        Func<bool> shouldApplyFreeWatermark,
        Func<string> resolveLicenseeName,
        Func<ExportRequest, IProgress<ExportProgress>?, CancellationToken, Task<ExportResult>> singleExport,
        AtomicFileWriter atomicFileWriter)
    {
        _logger = logger;
        _redactionSnapshotWriter = redactionSnapshotWriter;
        _shouldApplyFreeWatermark = shouldApplyFreeWatermark;
        _resolveLicenseeName = resolveLicenseeName;
        _singleExport = singleExport;
        _atomicFileWriter = atomicFileWriter;
    }

    internal async Task<IReadOnlyList<ExportResult>> ExportBatchAsync(
        BatchExportRequest request,
        IProgress<ExportProgress>? progress,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("Batch export: {Count} conversations to {Folder}",
            request.Conversations.Count, request.OutputFolder);

        // Both modes write beneath this folder, so it must exist before either runs; an existing
        // folder is left as it is.
        Directory.CreateDirectory(request.OutputFolder);

        if (request.OutputMode == BatchOutputMode.Combined)
            return await ExportCombinedAsync(request, progress, cancellationToken);

        return await ExportSeparateAsync(request, progress, cancellationToken);
    }

    private async Task<IReadOnlyList<ExportResult>> ExportCombinedAsync(
        BatchExportRequest request,
        IProgress<ExportProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Local time to the minute, while separate mode uses seconds for its subfolder.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmm");
        var outputPath = Path.Combine(request.OutputFolder, $"Combined Export {timestamp}.pdf");

        var shouldApplyFreeWatermark = _shouldApplyFreeWatermark();
        // Resolved once, then passed to every chunk render and to the merged metadata.
        var resolvedLicenseeName = _resolveLicenseeName();

        // Build every per-conversation request and render it in chunks of up to
        // 500 messages per QuestPDF sub-document.
        var singleRequests = new List<ExportRequest>(request.Conversations.Count);
        var allConversationChunks = new List<List<ConversationDocument>>(request.Conversations.Count);
        foreach (var conv in request.Conversations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Every request carries the combined file's path, so each conversation's snapshot
            // refers to the same PDF.
            var singleRequest = BuildSingleRequestForBatchConversation(request, conv, outputPath);
            singleRequests.Add(singleRequest);

            var messageCount = singleRequest.Messages.Count;
            // Windows are 500 messages wide. For example, with 1200 messages and three chunks,
            // index 2 starts at 1000 and Math.Min clamps its end to 1200.
            var chunkCount = ChunkAndProbeRender.ComputeChunkCount(messageCount);
            var conversationChunks = new List<ConversationDocument>(chunkCount);
            for (var chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
            {
                // An empty conversation is rendered from the unsliced request.
                var chunkStart = chunkIndex * 500;
                var chunkEnd = Math.Min(chunkStart + 500, messageCount);
                var chunkRequest = messageCount == 0
                    ? singleRequest
                    : MessageRangeWindow.Slice(singleRequest, chunkStart, chunkEnd);
                // Chunk index, chunk count and display name are passed so the renderer can label
                // each sub-document within its conversation.
                var chunkDoc = ChunkAndProbeRender.RenderOneChunk(
                    chunkRequest,
                    isPreview: false,
                    shouldApplyFreeWatermark,
                    resolvedLicenseeName,
                    _logger,
                    chunkIndex,
                    chunkCount,
                    singleRequest.Chat?.DisplayName);
                conversationChunks.Add(chunkDoc);
            }
            allConversationChunks.Add(conversationChunks);
        }

        // Flattening keeps conversation order, then chunk order, and that sets the page order of
        // the output PDF.
        var flattenedDocs = allConversationChunks.SelectMany(c => c).Cast<IDocument>().ToList();

        // A single document keeps its own metadata; a merged document gets the
        // combined-export metadata.
        var mergedMetadata = MergedPdfMetadata.Build("Combined Export", resolvedLicenseeName);

        byte[] pdfBytes;
        // The single-document branch does not use mergedMetadata.
        if (flattenedDocs.Count == 1)
        {
            pdfBytes = flattenedDocs[0].GeneratePdf();
        }
        else
        {
            // Continuous page numbers carry the count across sub-documents instead of restarting
            // it in each one.
            var mergedDoc = Document.Merge(flattenedDocs)
                .UseContinuousPageNumbers()
                .WithMetadata(mergedMetadata);
            pdfBytes = mergedDoc.GeneratePdf();
        }

        // Write the PDF atomically, then record each conversation's redaction snapshot
        // with the merged PDF's page count.
        await _atomicFileWriter.WriteAllBytesAsync(outputPath, pdfBytes, cancellationToken).ConfigureAwait(false);
        // The count is read back from the written file, so each snapshot receives the page total
        // of the whole combined PDF, not that conversation's share.
        var combinedTotalPages = await PdfPageCounter.CountAsync(outputPath, cancellationToken);
        foreach (var regeneratedRequest in singleRequests)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Runs only after the file exists, once per conversation in the same order as the
            // requests were built.
            await RedactionSnapshotWriter.TryWriteAsync(
                _redactionSnapshotWriter, _logger, regeneratedRequest, combinedTotalPages, cancellationToken)
                .ConfigureAwait(false);
        }

        // Combined mode reports progress only once, at completion, with no per-conversation steps.
        progress?.Report(new ExportProgress
        {
            Phase = ExportPhase.Complete,
            Percentage = 100,
            StatusMessage = $"Combined PDF saved: {outputPath}"
        });

        // One result per conversation, all pointing at the combined file, carrying
        // that conversation's render failures and attempted message count.
        var perConversationResultsList = new List<ExportResult>(allConversationChunks.Count);
        foreach (var conversationChunks in allConversationChunks)
        {
            // Failures are gathered from all of the conversation's chunks, and the attempted
            // counts are summed across them.
            var perConvFailures = conversationChunks.SelectMany(c => c.Failures).ToList();
            var perConvTotalAttempted = conversationChunks.Sum(c => c.TotalMessagesAttempted);
            perConversationResultsList.Add(new ExportResult(outputPath, perConvFailures, perConvTotalAttempted));
        }
        return perConversationResultsList;
    }

    private async Task<IReadOnlyList<ExportResult>> ExportSeparateAsync(
        BatchExportRequest request,
        IProgress<ExportProgress>? progress,
        CancellationToken cancellationToken)
    {
        // A fresh subfolder per run keeps one batch's files apart from another's.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        var subfolder = Path.Combine(request.OutputFolder, $"Batch Export {timestamp}");
        Directory.CreateDirectory(subfolder);

        var total = request.Conversations.Count;
        var results = new List<ExportResult>(total);
        // Comparison ignores case, so names that differ only in letter case also count as
        // duplicates.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < total; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var conv = request.Conversations[i];
            // Conversations whose names sanitize to the same text get a numbered suffix so each path is distinct.
            var sanitizedName = SanitizeFileName(conv.Chat.DisplayName);
            var uniqueName = sanitizedName;
            // Add returns false while a name is taken, so the suffix keeps climbing. For example,
            // three conversations named "A/B" become "A_B", "A_B (2)" and "A_B (3)". A
            // conversation actually named "A_B (2)" pushes the next duplicate on to "(3)".
            for (var n = 2; !usedNames.Add(uniqueName); n++)
                uniqueName = $"{sanitizedName} ({n})";
            var outputPath = Path.Combine(subfolder, $"{uniqueName}.pdf");

            var singleRequest = BuildSingleRequestForBatchConversation(request, conv, outputPath);

            // Conversations are exported one after another; each finishes before the next name is
            // chosen.
            var result = await _singleExport(singleRequest, null, cancellationToken);
            results.Add(result);

            // Percentage counts finished conversations; with four conversations, the first report
            // is 25.
            progress?.Report(new ExportProgress
            {
                Phase = ExportPhase.Complete,
                CurrentPage = i + 1,
                EstimatedTotalPages = total,
                Percentage = (double)(i + 1) / total * 100,
                StatusMessage = $"Exported {i + 1}/{total}: {conv.Chat.DisplayName}"
            });
        }

        return results;
    }

    /// <summary>
    /// Builds the per-conversation <see cref="ExportRequest"/> used by both batch modes.
    /// </summary>
    private static ExportRequest BuildSingleRequestForBatchConversation(
        BatchExportRequest request,
        SingleConversationExport conv,
        string outputPath)
    {
        // Batch-wide settings such as template, provenance, Bates override, export id and render
        // gates are combined with this conversation's own data and filters.
        var singleRequest = new ExportRequest
        {
            Template = request.Template,
            Chat = conv.Chat,
            Messages = conv.Messages,
            Attachments = conv.Attachments,
            ContactsById = conv.ContactsById,
            OutputPath = outputPath,
            DeviceProvenance = request.DeviceProvenance,
            BatesStartNumberOverride = request.BatesStartNumberOverride,
            FilterFrom = conv.FilterFrom,
            FilterTo = conv.FilterTo,
            ViewId = conv.ViewId,
            ExportId = request.ExportId,
            EffectiveRedactions = conv.EffectiveRedactions,
            RenderGates = request.RenderGates
        };
        // View-specific gating is applied by ExportRequestGating.Apply.
        return ExportRequestGating.Apply(singleRequest);
    }

    /// <summary>
    /// Keeps the name's length and replaces each character the platform forbids in file names with
    /// an underscore.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
