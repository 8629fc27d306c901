using Microsoft.Extensions.Logging;
using QuestPDF.Drawing.Exceptions;
using QuestPDF.Fluent;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;
using WeltaVio.Export.Documents;

namespace WeltaVio.Export.Internal;

/// <summary>
/// The per-export PDF render loop, split out of
/// <see cref="PdfExportEngine"/>.
/// Each sub-<see cref="ConversationDocument"/> holds at most
/// <see cref="ChunkSize"/> messages; we render them one at a time, which
/// keeps peak memory bounded by a single chunk plus any prior chunks
/// whose byte[]s haven't been merged + released yet. For a 50k-message
/// export the per-chunk peak is two chunks (this chunk's render result
/// + the previous chunk's bytes waiting on the caller's
/// <c>overlayMemory.Dispose()</c>) — so memory is bounded by ~1000
/// messages of layout regardless of total export size, vs the previous
/// design's O(N) peak.
///
/// <para>
/// Two entry points: <see cref="RenderChunks"/> for the actual render loop,
/// and <see cref="RenderOneChunk"/> for rendering a single chunk with the
/// <see cref="ConversationDocument.CreateAllPlaceholdersFallback"/> retry.
/// Uses <see cref="ConversationDocument.CreateChunk"/> so parallel pool
/// lookups happen once per chunk (not once per page or message).
/// </para>
/// </summary>
internal static class ChunkAndProbeRender
{
    /// <summary>
    /// Messages per chunk; peak layout memory scales with this value rather than with the total
    /// message count.
    /// </summary>
    internal const int ChunkSize = 500;

    /// <summary>
    /// An empty conversation still gets one chunk so a document with headers and front matter is
    /// produced; 1001 messages give 3 chunks.
    /// </summary>
    internal static int ComputeChunkCount(int messageCount)
        => messageCount == 0 ? 1 : (messageCount + ChunkSize - 1) / ChunkSize;

    /// <summary>
    /// Renders the SOURCE request in <see cref="ChunkSize"/>-message slices.
    /// The caller passes a single (possibly watermark+frontmatter+skipOverviewRow)
    /// source so the chunk-0 vs combined-export skipOverviewRow signalling and the
    /// cumulative pages/watermark behaviours stay inside the source request and
    /// aren't wired separately per chunk.
    /// </summary>
    internal static List<ConversationDocument> RenderChunks(
        ExportRequest request,
        bool isPreview,
        bool applyFreeWatermark,
        string licenseeName,
        ILogger logger,
        IProgress<double>? composeProgress,
        CancellationToken cancellationToken)
    {
        int messageCount = request.Messages.Count;
        int chunkCount = ComputeChunkCount(messageCount);
        var chunks = new List<ConversationDocument>(chunkCount);

        for (int chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int start = chunkIndex * ChunkSize;
            int endExclusive = Math.Min(start + ChunkSize, messageCount);
            // With no messages the whole request goes through unsliced, because slicing an empty
            // range is avoided.
            var chunkRequest = messageCount == 0
                ? request
                : MessageRangeWindow.Slice(request, start, endExclusive);

            var chunkDoc = RenderOneChunk(
                chunkRequest,
                isPreview,
                applyFreeWatermark,
                licenseeName,
                logger,
                chunkIndex,
                chunkCount,
                conversationDisplayNameForLog: null);
            chunks.Add(chunkDoc);
            // The fraction runs up to exactly 1.0, e.g. 1/3, 2/3 and 3/3 for three chunks.
            composeProgress?.Report((double)(chunkIndex + 1) / chunkCount);
        }

        return chunks;
    }

    /// <summary>
    /// Shared render path for the export loop and preview-from-chunk:
    /// creates a chunk, runs <c>GeneratePdf</c> for the probe, returns the
    /// doc with its final layout cached. On <see cref="DocumentLayoutException"/>
    /// this logs the degradation and falls back to an all-placeholders chunk
    /// via <see cref="ConversationDocument.CreateAllPlaceholdersFallback"/>.
    /// </summary>
    internal static ConversationDocument RenderOneChunk(
        ExportRequest chunkRequest,
        bool isPreview,
        bool applyFreeWatermark,
        string licenseeName,
        ILogger logger,
        int chunkIndex,
        int chunkCount,
        string? conversationDisplayNameForLog)
    {
        // A null display name marks the single-export path; a non-null one marks a combined export
        // and only changes the log text.
        var chunkDoc = ConversationDocument.CreateChunk(
            chunkRequest,
            isPreview: isPreview,
            logger: logger,
            chunkIndex: chunkIndex,
            chunkCount: chunkCount,
            applyFreeWatermark: applyFreeWatermark,
            licenseeName: licenseeName);

        try
        {
            using var probeStream = new MemoryStream();
            // This probe render into a discarded stream exists to surface layout exceptions now,
            // before the real output is written.
            chunkDoc.GeneratePdf(probeStream);
            return chunkDoc;
        }
        catch (DocumentLayoutException dle)
        {
            if (conversationDisplayNameForLog is null)
            {
                logger.LogError(dle,
                    "QuestPDF layout solver threw DocumentLayoutException on chunk {ChunkIndex}/{ChunkCount} — " +
                    "DEGRADED RENDER: retrying chunk with safe-mode placeholders, real message content will NOT " +
                    "appear in the output (isPreview={IsPreview})",
                    chunkIndex, chunkCount, isPreview);
            }
            else
            {
                logger.LogError(dle,
                    "QuestPDF layout solver threw DocumentLayoutException on combined-export chunk " +
                    "{ChunkIndex}/{ChunkCount} for conversation {Chat} — DEGRADED RENDER: real message " +
                    "content will NOT appear in the output",
                    chunkIndex, chunkCount, conversationDisplayNameForLog);
            }
            // The fallback is returned without being probed, so any failure inside it reaches the
            // caller.
            return ConversationDocument.CreateAllPlaceholdersFallback(
                chunkRequest,
                isPreview: isPreview,
                logger: logger,
                originalException: dle,
                chunkIndex: chunkIndex,
                chunkCount: chunkCount,
                applyFreeWatermark: applyFreeWatermark,
                licenseeName: licenseeName);
        }
    }
}
