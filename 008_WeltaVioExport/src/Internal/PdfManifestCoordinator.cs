/*
 * Produces the final export PDF and its manifest. GenerateAsync takes a content-only PDF already
 * on disk and hashes it. It builds manifest data through BuildManifestDataAsync and merges front
 * matter, content chunks and a manifest page with Compose. It replaces the file atomically, hashes
 * the result and writes the manifest file. BuildPreviewDocumentsAsync uses the same manifest
 * builder with a placeholder hash to build the preview pages. Both content hashes must be read
 * before the overwrite, because the content-only bytes are gone afterwards.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using WeltaVio.Export.Documents;
using WeltaVio.Export.Utilities;
using WeltaVio.Export.Manifest;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Models.Export;
using WeltaVio.Core.Models.Enums;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Export.Internal;

/// <summary>
/// Builds the export manifest for a rendered PDF. The content-only render is
/// hashed first; the artifact is then rewritten with the front matter and the
/// manifest page appended, the final artifact's hashes are recorded, and the
/// manifest file is written beside the PDF.
/// </summary>
internal sealed class PdfManifestCoordinator
{
    /// <summary>
    /// Also acts as a sentinel: when BuildManifestDataAsync receives this exact string as the
    /// content hash, it tells the attachment hasher that the run is a preview.
    /// </summary>
    internal const string PreviewHashPlaceholder = "(preview — hash computed at export time)";

    private readonly ILogger _logger;
    private readonly AtomicFileWriter _atomicFileWriter;

    /// <summary>
    /// Creates its own AtomicFileWriter; the other constructor lets the caller supply one, and that
    /// writer is used for both the PDF and the manifest.
    /// </summary>
    internal PdfManifestCoordinator(ILogger logger)
        : this(logger, new AtomicFileWriter())
    {
    }

    internal PdfManifestCoordinator(ILogger logger, AtomicFileWriter atomicFileWriter)
    {
        _logger = logger;
        _atomicFileWriter = atomicFileWriter;
    }

    /// <summary>
    /// Precondition: PdfPath holds the content-only render, and it is overwritten in place.
    /// TotalPages is the content-only page count. The manifest goes beside FinalPdfPath, which can
    /// differ from PdfPath.
    /// </summary>
    internal async Task GenerateAsync(ManifestGenerationInputs inputs, CancellationToken cancellationToken)
    {
        var request = inputs.Request;
        var pdfPath = inputs.PdfPath;
        var totalPages = inputs.TotalPages;
        var progress = inputs.Progress;

        // Pass 1: hash the rendered content-only bytes, then overwrite the
        // artifact with a version that carries the front matter and the
        // manifest page.
        var contentSha256 = await ManifestGenerator.ComputeFileSha256Async(pdfPath, cancellationToken);
        // The returned derivative dictionary is only the cache passed in, so it is discarded here.
        var (preliminaryManifest, _) = await BuildManifestDataAsync(
            request, contentSha256, inputs.DerivativeCache, cancellationToken);
        // Must run before the overwrite below so that ContentMd5 and ContentSha256 describe the
        // same content-only bytes.
        preliminaryManifest.ContentMd5 = await ManifestGenerator.ComputeFileMd5Async(pdfPath, cancellationToken);
        preliminaryManifest.TotalPages = totalPages;

        var frontMatter = FrontMatterPlan.From(request);

        // The same manifest object is handed to every page document, and the re-compose below
        // depends on that shared instance carrying the updated TotalPages.
        var manifestPageFinal = new ManifestPageDocument(preliminaryManifest, request.Template);
        // Capacity is the content chunks, plus the manifest page, plus the front-matter pages.
        var allDocuments = new List<IDocument>(inputs.ContentChunks.Count + 1 + frontMatter.PageCount);
        // The order is affidavit, certification, content, then manifest page, which is the same
        // order the preview renderer merges.
        if (frontMatter.IncludeAffidavit)
        {
            allDocuments.Add(new AffidavitCoverPageDocument(preliminaryManifest, request.Template));
        }

        if (frontMatter.IncludeCertification)
        {
            allDocuments.Add(new CertificationPageDocument(preliminaryManifest, request.Template));
        }

        allDocuments.AddRange(inputs.ContentChunks);
        allDocuments.Add(manifestPageFinal);

        var pdfWithManifest = Compose(allDocuments, request, inputs.LicenseeName);

        // The merged document has more pages than the content-only render.
        // When the count differs, record the merged count and render again so
        // the pages that print TotalPages show the final value.
        var preliminaryTotalPages = PdfPageCounter.Count(pdfWithManifest);
        // The -1 fallback forces a re-render when TotalPages is null. Example: 40 content pages
        // plus affidavit, certification and manifest count as 43, so TotalPages becomes 43 and the
        // documents are composed again. The second render is not counted again.
        if (preliminaryTotalPages != (preliminaryManifest.TotalPages ?? -1))
        {
            preliminaryManifest.TotalPages = preliminaryTotalPages;
            pdfWithManifest = Compose(allDocuments, request, inputs.LicenseeName);
        }

        // After this write the content-only bytes no longer exist on disk.
        await _atomicFileWriter.WriteAllBytesAsync(pdfPath, pdfWithManifest, cancellationToken).ConfigureAwait(false);

        progress?.Report(new ExportProgress
        {
            Phase = ExportPhase.Executing,
            CurrentPage = totalPages,
            EstimatedTotalPages = totalPages,
            Percentage = 75,
            StatusMessage = "Computing SHA-256..."
        });

        // Pass 2: hash the bytes that are now on disk; these are the values
        // the manifest records for the final artifact.
        var sha256 = await ManifestGenerator.ComputeFileSha256Async(pdfPath, cancellationToken);
        // These hashes cover the bytes just written. The manifest page inside the PDF was rendered
        // before they existed, so they appear only in the manifest file.
        preliminaryManifest.PdfSha256 = sha256;
        preliminaryManifest.PdfMd5 = await ManifestGenerator.ComputeFileMd5Async(pdfPath, cancellationToken);

        progress?.Report(new ExportProgress
        {
            Phase = ExportPhase.Finalizing,
            CurrentPage = totalPages,
            EstimatedTotalPages = totalPages,
            Percentage = 90,
            StatusMessage = "Writing manifest..."
        });

        // The path comes from FinalPdfPath, not from the working PdfPath that was hashed.
        var manifestPath = ManifestGenerator.DeriveManifestPath(inputs.FinalPdfPath);
        await ManifestGenerator.WriteManifestAsync(manifestPath, preliminaryManifest, _atomicFileWriter, cancellationToken);
        _logger.LogInformation("Manifest written to {Path}", manifestPath);
    }

    /// <summary>
    /// Returns three nulls without touching attachments when there is neither a manifest nor any
    /// front matter.
    /// </summary>
    internal static async Task<PreviewDocumentSet> BuildPreviewDocumentsAsync(
        ExportRequest request,
        bool isPreview,
        CancellationToken cancellationToken)
    {
        var frontMatter = FrontMatterPlan.From(request);
        var manifestEnabled = request.Template.ManifestMode != ManifestMode.NoManifest;

        if (!manifestEnabled && !frontMatter.Any)
        {
            return new PreviewDocumentSet(Affidavit: null, Certification: null, ManifestPage: null);
        }

        // Placeholder values for digest lines / attachment hashes — at export
        // time these get replaced with the real measurements after the merged
        // PDF is rendered.
        var (preview, _) = await BuildManifestDataAsync(
                request, PreviewHashPlaceholder, cancellationToken)
            .ConfigureAwait(false);
        // These overwrite the hash fields so that every preview page shows the placeholder instead
        // of a real or empty digest.
        preview.PdfSha256 = PreviewHashPlaceholder;
        preview.ContentMd5 = PreviewHashPlaceholder;
        preview.PdfMd5 = PreviewHashPlaceholder;

        // The watermark appears only in preview mode and only when the request does not suppress
        // it.
        var showWatermark = isPreview && !request.SuppressPreviewWatermark;

        AffidavitCoverPageDocument? affidavitDoc = frontMatter.IncludeAffidavit
            ? new AffidavitCoverPageDocument(preview, request.Template, showWatermark)
            : null;

        CertificationPageDocument? certificationDoc = frontMatter.IncludeCertification
            ? new CertificationPageDocument(preview, request.Template, showWatermark)
            : null;

        ManifestPageDocument? manifestPageDoc = manifestEnabled
            ? new ManifestPageDocument(preview, request.Template, showWatermark)
            : null;

        return new PreviewDocumentSet(affidavitDoc, certificationDoc, manifestPageDoc);
    }

    /// <summary>
    /// Uses an empty derivative cache for callers that have none.
    /// </summary>
    internal static Task<(ExportManifestData Data, IReadOnlyDictionary<string, byte[]> DerivativeDataByGuid)> BuildManifestDataAsync(
        ExportRequest request,
        string contentSha256,
        CancellationToken cancellationToken)
        => BuildManifestDataAsync(request, contentSha256, DerivativeCacheDefaults.Empty, cancellationToken);

    /// <summary>
    /// The second tuple item is the derivativeCache argument returned unchanged.
    /// </summary>
    internal static async Task<(ExportManifestData Data, IReadOnlyDictionary<string, byte[]> DerivativeDataByGuid)> BuildManifestDataAsync(
        ExportRequest request,
        string contentSha256,
        IReadOnlyDictionary<string, byte[]> derivativeCache,
        CancellationToken cancellationToken)
    {
        // Redaction counters: each is null when the request had no usable
        // EffectiveRedactions payload, otherwise the count of messages/spans
        // withheld by the redaction layer.
        var messages = request.Messages;
        // The counts are null when there are no redaction entries, explicit zeros when entries
        // exist but none redact anything, and real counts otherwise.
        var (fullyRedacted, partiallyRedacted, spansRedacted) = ComputeRedactionCounts(request);

        // The preview flag is derived by comparing the hash to the placeholder, so only
        // BuildPreviewDocumentsAsync's path passes true.
        var attachmentResult = await ManifestAttachmentHasher
            .BuildAsync(request, derivativeCache, contentSha256 == PreviewHashPlaceholder, cancellationToken)
            .ConfigureAwait(false);

        // Dates use the round-trip "O" format; ExportDate is taken in UTC at build time.
        var data = new ExportManifestData
        {
            ExportDate = DateTime.UtcNow.ToString("O"),
            WeltaVioVersion = request.DeviceProvenance?.WeltaVioVersion ?? string.Empty,
            DeviceProvenance = request.DeviceProvenance is { } dp
                ? new DeviceProvenanceSection
                {
                    DeviceName = dp.DeviceName,
                    Udid = dp.Udid,
                    SerialNumber = dp.SerialNumber,
                    BackupDate = dp.BackupDate?.ToString("O")
                }
                : null,
            Conversations = new[]
            {
                new ConversationManifestSection
                {
                    // The date range uses the first and last entries of Messages, and both ends
                    // are null for an empty list.
                    ConversationName = request.Chat.DisplayName,
                    MessageCount = messages.Count,
                    DateRangeStart = messages.Count > 0 ? messages[0].MessageDate.ToString("O") : null,
                    DateRangeEnd = messages.Count > 0 ? messages[^1].MessageDate.ToString("O") : null,
                    EntitlementCutoff = request.ScopeWasLimitedByEntitlement
                        ? request.EntitlementCutoff!.Value.ToString("O")
                        : null,
                    MessagesWithheldByEntitlement = request.ScopeWasLimitedByEntitlement
                        ? request.WithheldMessageCount
                        : null
                }
            },
            ContentSha256 = contentSha256,
            PdfSha256 = null,
            Attachments = attachmentResult.Attachments.ToArray(),
            ViewingDerivatives = attachmentResult.Derivatives.ToArray(),
            MessagesFullyRedacted = fullyRedacted,
            MessagesPartiallyRedacted = partiallyRedacted,
            TotalSpansRedacted = spansRedacted,
        };

        return (data, derivativeCache);
    }

    /// <summary>
    /// Example trace: entries A fully redacted, B with 2 spans, C null, D with 0 spans give (1, 1,
    /// 2). A fully redacted message never adds its spans to the total.
    /// </summary>
    private static (int? Fully, int? Partial, int? Spans) ComputeRedactionCounts(ExportRequest request)
    {
        // Null counters when the request carries no redaction entries at all.
        var redactions = request.EffectiveRedactions;
        if (redactions is null || redactions.Count == 0)
        {
            return (null, null, null);
        }

        var fullyRedacted = 0;
        var partiallyRedacted = 0;
        var totalSpans = 0;
        foreach (var (_, set) in redactions)
        {
            if (set is null)
            {
                continue;
            }
            if (set.WholeMessageRedacted)
            {
                fullyRedacted++;
                continue;
            }
            if (set.Spans.Count > 0)
            {
                partiallyRedacted++;
                totalSpans += set.Spans.Count;
            }
        }

        // EffectiveRedactions was non-empty but contained no redacted entries
        // → emit explicit zeros so "computed zero" differs from "field absent."
        if (fullyRedacted == 0 && partiallyRedacted == 0 && totalSpans == 0)
        {
            return (0, 0, 0);
        }

        return (fullyRedacted, partiallyRedacted, totalSpans);
    }

    /// <summary>
    /// Merges the documents in list order with page numbers running across all of them.
    /// GenerateAsync may call this twice with the same list.
    /// </summary>
    private static byte[] Compose(
        IReadOnlyList<IDocument> allDocuments,
        ExportRequest request,
        string? licenseeName)
        => Document.Merge(allDocuments.ToArray())
            .UseContinuousPageNumbers()
            .WithMetadata(MergedPdfMetadata.Build(request.Chat.DisplayName, licenseeName))
            .WithSettings(new DocumentSettings
            {
                PdfA = request.PdfAEnabled,
                CompressDocument = true
            })
            .GeneratePdf();
}
