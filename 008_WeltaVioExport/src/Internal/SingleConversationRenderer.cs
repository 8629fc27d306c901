using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.Models.Export;
using WeltaVio.Export.Documents;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Export.Internal;

/// <summary>
/// Result of rendering a conversation's content: the chunk documents plus
/// the render failures and attempted-message totals aggregated across them.
/// </summary>
internal sealed class RenderContentResult
{
    internal IReadOnlyList<ConversationDocument> Chunks { get; }

    internal IReadOnlyList<RenderFailure> Failures { get; }

    internal int TotalMessagesAttempted { get; }

    /// <summary>
    /// Failures and attempt totals are summed once at construction, in chunk order.
    /// </summary>
    internal RenderContentResult(IReadOnlyList<ConversationDocument> chunks)
    {
        Chunks = chunks;
        var aggregatedFailures = new List<RenderFailure>();
        var totalAttempted = 0;
        foreach (var chunk in chunks)
        {
            aggregatedFailures.AddRange(chunk.Failures);
            totalAttempted += chunk.TotalMessagesAttempted;
        }

        Failures = aggregatedFailures;
        TotalMessagesAttempted = totalAttempted;
    }
}

/// <summary>
/// Drives the single-conversation pipeline: chunk the conversation, merge
/// the <see cref="ConversationDocument"/> instances with any extra front
/// matter and manifest page, and stream the PDF bytes into the supplied
/// output stream. The caller keeps sole ownership of the stream — this
/// class neither opens nor disposes it.
/// </summary>
internal static class SingleConversationRenderer
{
    internal static async Task<RenderContentResult> RenderContentAsync(
        ExportRequest request,
        Stream outputStream,
        bool isPreview,
        PreviewDocumentSet? extraDocuments,
        bool applyFreeWatermark,
        string? licenseeName,
        ILogger logger,
        IProgress<double>? composeProgress,
        CancellationToken cancellationToken)
    {
        List<ConversationDocument>? chunkDocuments = null;

        // The render runs on a thread-pool thread because PDF generation is synchronous and
        // CPU-bound.
        await Task.Run(() =>
        {
            // If cancellation is requested after the task starts, this check stops the work before
            // chunking begins.
            cancellationToken.ThrowIfCancellationRequested();

            chunkDocuments = ChunkAndProbeRender.RenderChunks(
                request, isPreview, applyFreeWatermark, licenseeName, logger, composeProgress, cancellationToken);

            // The extra three slots cover affidavit, certification and manifest page.
            var allDocuments = new List<IDocument>(chunkDocuments.Count + 3);
            var extras = extraDocuments?.Affidavit;
            if (extras is not null)
            {
                allDocuments.Add(extras);
            }

            var certExtras = extraDocuments?.Certification;
            if (certExtras is not null)
            {
                allDocuments.Add(certExtras);
            }

            allDocuments.AddRange(chunkDocuments);

            var manifestExtras = extraDocuments?.ManifestPage;
            if (manifestExtras is not null)
            {
                allDocuments.Add(manifestExtras);
            }

            // The PDF is streamed into the caller's stream and the stream is not disposed here;
            // the page order matches PdfManifestCoordinator.
            Document.Merge(allDocuments)
                .UseContinuousPageNumbers()
                .WithMetadata(MergedPdfMetadata.Build(request.Chat.DisplayName, licenseeName))
                .WithSettings(new DocumentSettings
                {
                    PdfA = request.PdfAEnabled,
                    CompressDocument = true
                })
                .GeneratePdf(outputStream);
        }, cancellationToken).ConfigureAwait(false);

        // Task.Run completed without throwing, so RenderChunks assigned chunkDocuments and it is
        // non-null here.
        return new RenderContentResult(chunkDocuments!);
    }
}
