using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.Models.Export;
using WeltaVio.Core.Models.Messages;
using WeltaVio.Core.Rendering;
using WeltaVio.Export.Rendering;
using WeltaVio.Export.RenderPlan;
using WeltaVio.Export.RenderPlan.Models;
using WeltaVio.Export.Utilities;
using WeltaVio.Export.Watermark;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace WeltaVio.Export.Documents;

/// <summary>
/// QuestPDF <see cref="IDocument"/> that renders a <see cref="ExportRequest"/>
/// to a PDF byte stream.
/// </summary>
/// <remarks>
/// <para>
/// The document is described top-to-bottom in <see cref="Compose"/>: a single
/// page definition sized from the render plan's page setup, with headers and
/// footers. The body renders the request's messages with their date headers,
/// followed by contact detail pages when the conversation contains contact cards.
/// </para>
/// <para>
/// For preview documents a "PREVIEW" watermark is overlaid on the pages unless
/// the request suppresses it.
/// </para>
/// <para>
/// <b>Fail-soft rendering:</b> if the QuestPDF engine throws while
/// composing a message, the bubble is replaced with an inline placeholder
/// containing the failure reason (and the error type for diagnostics). The
/// document keeps the page area reserved for that bubble so the page geometry
/// above and below is preserved — the user sees a clearly-marked missing
/// bubble rather than a corrupt PDF. Every fail-soft use is recorded in
/// <see cref="Failures"/> so the caller can persist a <c>.render-failures.json</c>
/// sidecar and show a warning banner after export. The renderer also logs a
/// warning per failure via the injected <see cref="ILogger"/>; without an
/// explicit logger the calls are dropped silently.
/// </para>
/// </remarks>
public sealed class ConversationDocument : IDocument
{
    /// <summary>
    /// Gated once in the constructor, so every Compose call and GetMetadata see the same request.
    /// </summary>
    private readonly ExportRequest _request;
    private readonly ConversationChunkSpec _spec;
    private readonly List<RenderFailure> _failures = new();
    /// <summary>
    /// Written inside the page content callback, so it stays zero until QuestPDF has composed the
    /// body at least once.
    /// </summary>
    private int _totalMessagesAttempted;

    // ── Public read-only chunk metadata ────────────────────────────

    /// <summary>0-based index of this chunk in the chunk sequence.</summary>
    public int ChunkIndex => _spec.ChunkIndex;

    /// <summary>Total number of chunks in the sequence.</summary>
    public int ChunkCount => _spec.ChunkCount;

    /// <summary>True if this is chunk 0 (title page).</summary>
    public bool IsFirstChunk => _spec.ChunkIndex == 0;

    /// <summary>True if this is the last chunk.</summary>
    public bool IsLastChunk => _spec.ChunkIndex == _spec.ChunkCount - 1;

    /// <summary>
    /// Per-message render failures recorded during this chunk's <see cref="Compose"/>.
    /// Available for UI banner display and sidecar persistence.
    /// </summary>
    public IReadOnlyList<RenderFailure> Failures => _failures;

    /// <summary>
    /// Total message count across the whole export, known after the first <see cref="Compose"/> call.
    /// Zero before first compose.
    /// </summary>
    public int TotalMessagesAttempted => _totalMessagesAttempted;

    /// <param name="request">The fully-resolved export request.</param>
    public ConversationDocument(ExportRequest request)
        : this(request, ConversationChunkSpec.Default(isPreview: false, logger: null)) { }

    /// <param name="request">The fully-resolved export request.</param>
    /// <param name="isPreview">When true, adds a preview watermark.</param>
    public ConversationDocument(ExportRequest request, bool isPreview)
        : this(request, ConversationChunkSpec.Default(isPreview, logger: null)) { }

    /// <param name="request">The fully-resolved export request.</param>
    /// <param name="isPreview">When true, adds a preview watermark.</param>
    /// <param name="logger">
    /// Optional injected logger. The renderer calls <c>LogWarning</c> once per
    /// render failure. Passing <c>null</c> leaves failures
    /// silent — the <see cref="Failures"/> collection is still populated.
    /// </param>
    public ConversationDocument(ExportRequest request, bool isPreview, ILogger? logger)
        : this(request, ConversationChunkSpec.Default(isPreview, logger)) { }

    /// <summary>
    /// Internal test/alternative-engine constructor. Pass an <see cref="ITemplateRenderer{TOutput}"/>
    /// to swap the concrete <see cref="PdfTemplateRenderer"/> (useful for testing the fail-soft
    /// fallback path without coupling to a specific render engine).
    /// </summary>
    internal ConversationDocument(
        ExportRequest request, bool isPreview,
        ITemplateRenderer<Action<IContainer>>? renderer,
        ILogger? logger = null,
        bool forceAllPlaceholders = false,
        Exception? safeModeOriginalException = null,
        int chunkIndex = 0,
        int chunkCount = 1,
        bool applyFreeWatermark = false,
        string? licenseeName = null)
        : this(request, new ConversationChunkSpec
        {
            ChunkIndex = chunkIndex,
            ChunkCount = Math.Max(1, chunkCount),
            IsPreview = isPreview,
            ApplyFreeWatermark = applyFreeWatermark,
            LicenseeName = licenseeName,
            ForceAllPlaceholders = forceAllPlaceholders,
            SafeModeOriginalException = safeModeOriginalException,
            InjectedRenderer = renderer,
            Logger = logger
        }) { }

    /// <summary>
    /// Every public constructor and factory funnels here, so gating and spec capture happen in
    /// exactly one place.
    /// </summary>
    private ConversationDocument(ExportRequest request, ConversationChunkSpec spec)
    {
        // All later reads go through the gated copy, never the caller's raw request.
        _request = ExportRequestGating.Apply(request);
        _spec = spec;
    }

    /// <summary>
    /// Internal factory for a chunk-specific doc. All chunk state is embedded in the
    /// <see cref="ConversationChunkSpec"/> — the constructor stays immutable.
    /// </summary>
    internal static ConversationDocument CreateChunk(
        ExportRequest request, bool isPreview, ILogger? logger,
        int chunkIndex, int chunkCount, bool applyFreeWatermark = false,
        string? licenseeName = null)
    {
        // ChunkCount is clamped to at least 1, so IsLastChunk stays well-defined when a caller
        // passes zero or a negative count.
        var spec = new ConversationChunkSpec
        {
            ChunkIndex = chunkIndex,
            ChunkCount = Math.Max(1, chunkCount),
            IsPreview = isPreview,
            ApplyFreeWatermark = applyFreeWatermark,
            LicenseeName = licenseeName,
            Logger = logger
        };
        // No injected renderer here, so Compose builds a PdfTemplateRenderer from the plan's page
        // setup.
        return new ConversationDocument(request, spec);
    }

    /// <summary>
    /// Builds a document that renders every message as a placeholder, for when a normal render has
    /// already failed with originalException.
    /// </summary>
    internal static ConversationDocument CreateAllPlaceholdersFallback(
        ExportRequest request, bool isPreview, ILogger? logger,
        Exception originalException, int chunkIndex = 0, int chunkCount = 1,
        bool applyFreeWatermark = false, string? licenseeName = null)
    {
        // The original exception is required because placeholders report it, and a null would hide
        // why safe mode was entered.
        ArgumentNullException.ThrowIfNull(originalException);
        // ForceAllPlaceholders is always true on this path, while the other chunk fields match
        // CreateChunk.
        var spec = new ConversationChunkSpec
        {
            ChunkIndex = chunkIndex,
            ChunkCount = Math.Max(1, chunkCount),
            IsPreview = isPreview,
            ApplyFreeWatermark = applyFreeWatermark,
            LicenseeName = licenseeName,
            ForceAllPlaceholders = true,
            SafeModeOriginalException = originalException,
            Logger = logger
        };
        return new ConversationDocument(request, spec);
    }

    /// <inheritdoc />
    public DocumentMetadata GetMetadata() => new()
    {
        Title = _request.Chat.DisplayName,
        Author = string.IsNullOrWhiteSpace(_spec.LicenseeName) ? "WeltaVio" : _spec.LicenseeName!,
        CreationDate = DateTime.UtcNow
    };

    /// <inheritdoc />
    public DocumentSettings GetSettings() => new()
    {
        // QuestPDF's PdfA mode is the ISO 19005 marker; the request decides it.
        PdfA = _request.PdfAEnabled,
        // Document compression is always on.
        CompressDocument = true
    };

    /// <inheritdoc />
    public void Compose(IDocumentContainer container)
    {
        // Resolve page geometry and message layout through the render plan so this
        // method never reaches into options directly.
        var messageContexts = MessageRenderContextBuilder.BuildAll(_request);
        // The plan is derived from the same contexts as the message nodes, so date header plans
        // and node indexes refer to one list.
        var plan = RenderPlanBuilder.Build(_request, messageContexts);
        var messageNodes = messageContexts
            .Select(ctx => TemplateBuilder.BuildMessage(ctx))
            .ToList();

        // Build contact detail entries from all messages before rendering — the full
        // list decides whether to render the contact-details section at all.
        var contactCards = ConversationContactDetailRenderer.ExtractContactCards(messageContexts);

        // No trailer pages are reserved by this document.
        _request.TrailerPageCount = 0;

        // Empty licensee name signals no licensee — the footer line is skipped.
        var planHF = plan.HeaderFooter;
        // Page setup feeds the page size, the margins, the renderer and the bubble column width,
        // so all four share one geometry.
        var pageSetup = plan.PageSetup;
        var licenseeName = _spec.LicenseeName ?? string.Empty;
        // Falls back to a no-op logger so the failure path and clamp reporting never need null
        // checks.
        var logger = _spec.Logger ?? NullLogger.Instance;

        // ── Surface clamp diagnostics ──────────────────────────────────────
        // Report when margins had to be pulled into a safe band.
        MarginClampReporter.Report(plan.MarginClamp, logger);

        // ── Renderer + failure handling ────────────────────────────────────
        // The concrete PdfTemplateRenderer is constructed here with the
        // plan's PageSetup unless a renderer was injected via _spec.InjectedRenderer.
        ITemplateRenderer<Action<IContainer>> renderer =
            _spec.InjectedRenderer ?? new PdfTemplateRenderer(pageSetup);

        // The failure list is shared by reference, so failures the page renderer records show up
        // in Failures.
        var chunk = new RenderChunkContext
        {
            Request = _request,
            Renderer = renderer,
            Failures = _failures,
            Logger = logger,
            ForceAllPlaceholders = _spec.ForceAllPlaceholders,
            SafeModeOriginalException = _spec.SafeModeOriginalException,
            BubbleColumnWidthPt = PdfTemplateRenderer.ComputeBubbleColumnWidth(pageSetup),
        };
        // One page renderer is used for both columns, so failures from either column land in the
        // same list.
        var pageRenderer = new ConversationPageRenderer(chunk);

        container.Page(page =>
        {
            // Size and margins are set before the header and footer, which are laid out inside the
            // remaining area.
            page.Size(pageSetup.Width, pageSetup.Height);
            page.MarginTop(pageSetup.MarginTop);
            page.MarginBottom(pageSetup.MarginBottom);
            page.MarginLeft(pageSetup.MarginLeft);
            page.MarginRight(pageSetup.MarginRight);

            ConversationFooterRenderer.RenderHeader(page, planHF);
            ConversationFooterRenderer.RenderFooter(page, planHF, licenseeName);

            // Preview chunks carry the "PREVIEW" watermark unless the request
            // suppresses it.
            if (_spec.IsPreview && !_request.SuppressPreviewWatermark)
                PreviewWatermark.Apply(page);

            // Free-tier watermark on non-preview chunks only, so both banners
            // do not stack visually.
            if (_spec.ApplyFreeWatermark && !_spec.IsPreview)
                WatermarkOverlay.Apply(page);

            page.Content().Column(col =>
            {
                // Set in the content callback rather than earlier, so the count reflects what was
                // actually composed.
                _totalMessagesAttempted = messageNodes.Count;

                // Summary block at the top of the first chunk, rendered only when
                // the plan provides one.
                if (plan.SummaryPage is not null && IsFirstChunk)
                {
                    // Appears before any messages, so it takes the top of the first page of chunk
                    // 0 only.
                    col.Item().Element(c => RenderSummaryPage(c, plan.SummaryPage));
                }

                // ── Two-column layout ─────────────────────────────────────
                if (pageSetup.ColumnLayout == ColumnLayout.TwoColumn)
                {
                    // Rounds up so an odd count puts the extra message on the left, e.g. 7
                    // messages give mid 4, left 0..3 and right 4..6. Zero messages give mid 0 and
                    // two empty columns.
                    int mid = (messageNodes.Count + 1) / 2;
                    col.Item().Row(row =>
                    {
                        // Left column: messages 0..(mid-1)
                        row.RelativeItem().Column(leftCol =>
                            pageRenderer.RenderDateHeadersAndMessages(leftCol, messageNodes,
                                messageContexts, plan.DateHeaderPlans, 0, mid));
                        // A fixed-width spacer between two equal relative columns, so the gutter
                        // width comes straight from the page setup.
                        row.ConstantItem(pageSetup.ColumnGutterWidth);
                        // Right column: messages mid..(count-1)
                        row.RelativeItem().Column(rightCol =>
                            pageRenderer.RenderDateHeadersAndMessages(rightCol, messageNodes,
                                messageContexts, plan.DateHeaderPlans, mid, messageNodes.Count));
                    });
                }
                else
                {
                    // ── Single-column layout (default) ────────────────────
                    pageRenderer.RenderDateHeadersAndMessages(col, messageNodes,
                        messageContexts, plan.DateHeaderPlans, 0, messageNodes.Count);
                }

                // ── Contact Detail Index + inline cards ───────────────────
                if (contactCards.Count > 0)
                {
                    // The index starts on a fresh page, so it never shares a page with the last
                    // message bubble.
                    col.Item().PageBreak();
                    col.Item().Element(c => ConversationContactDetailRenderer
                        .RenderContactDetailIndex(c, contactCards));

                    foreach (var entry in contactCards)
                    {
                        // Each contact card gets its own page, so N cards add N+1 pages after the
                        // messages.
                        col.Item().PageBreak();
                        col.Item().Element(c => ConversationContactDetailRenderer
                            .RenderContactDetailPage(c, entry));
                    }
                }
            });
        });
    }

    /// <summary>
    /// First-page summary block: title, participant roster, date range, and
    /// message/image counts. Compact so it fits on the first page without
    /// forcing a page break. </summary>
    private static void RenderSummaryPage(IContainer container, SummaryPagePlan summary)
    {
        // Bottom padding separates the summary from the first message without a page break.
        container.PaddingBottom(24).Column(col =>
        {
            col.Item().Text(summary.ConversationName)
                .Bold()
                .FontSize(20);

            // An empty roster drops the whole line instead of printing a bare "Participants:"
            // label.
            if (summary.ParticipantNames.Count > 0)
            {
                col.Item().PaddingTop(8)
                    .Text($"Participants: {string.Join(", ", summary.ParticipantNames)}")
                    .FontSize(summary.Font.Size);
            }

            col.Item().Text($"Date range: {summary.DateRange}")
                .FontSize(summary.Font.Size);

            // N0 adds group separators with no decimals, e.g. 12345 becomes "12,345" under an
            // en-US culture.
            col.Item().Text($"Messages: {summary.MessageCount:N0}")
                .FontSize(summary.Font.Size);

            col.Item().Text($"Images: {summary.ImageCount:N0}")
                .FontSize(summary.Font.Size);
        });
    }
}
