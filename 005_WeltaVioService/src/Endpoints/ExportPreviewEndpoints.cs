using System.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Entitlements;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Export;
using WeltaVio.Export;
using WeltaVio.Export.Packaging;
using WeltaVio.Service;
using WeltaVio.Service.Entitlements;
using WeltaVio.Service.Export;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Endpoints;

/// <summary>
/// Web preview endpoints: synchronous full-fidelity PDF preview plus its adjunct reads (page PNGs
/// and link hotspots). Split out of <see cref="ExportEndpoints"/> — start/status/download
/// stay there.
/// </summary>
internal static class ExportPreviewEndpoints
{
    // Cache policy for the PNG-preview GET routes. `nosniff` tells the browser to trust the
    // Content-Type we set rather than guessing; the short `max-age` lets a page-switch reuse a
    // recently fetched page without inviting stale-cache problems.
    private const string NoSniffValue = "nosniff";
    private const int PreviewPageCacheMaxAgeSeconds = 60;

    /// <summary>
    /// Runs validation, then serves the render-result cache or renders, counts pages and stores the
    /// PDF. Only requests that pass ValidateStart reach the template lookup or the render.
    /// </summary>
    public static Task<IResult> PreviewExport(
        WebExportRequest request,
        ExportRequestHydrator hydrator,
        IExportTemplateService templates,
        IEntitlementService entitlements,
        PdfExportEngine engine,
        IPreviewRenderCache previewCache,
        PreviewPageRasterizer rasterizer,
        IDeviceContextAccessor deviceContext,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // ValidateStart returns null on success, and HandlerInvoker is handed that result as the
        // validation outcome.
        var validation = ExportRequestValidator.ValidateStart(request, deviceContext);
        return HandlerInvoker.RunAsync(logger, nameof(PreviewExport), validation, async () =>
        {
            var stored = await ExportEndpoints.ResolveTemplateAsync(templates, request.TemplateId, cancellationToken)
                .ConfigureAwait(false);
            // The override is merged onto the stored row, so the cache key below hashes the
            // settings that actually render.
            var template = ApplyTemplateOverride(stored, request.TemplateOverride);
            var gates = ExportGatePolicy.ResolveEffectiveGates(request.Gates, entitlements);

            // Content-hash render-result cache: on a hit the whole hydrate +
            // render chain is skipped and the previously rendered PDF is reused — opening a
            // chat twice in a row returns instantly. A miss renders as before, then stores
            // the PDF under a fresh previewId keyed by this content hash.
            var requestKey = BuildRequestKey(request, template, gates);
            // A hit reuses the earlier previewId and page count. Failures and
            // TotalMessagesAttempted are not cached, so a hit reports them empty and zero.
            if (previewCache.TryGetByRequest(requestKey, out var cached) && cached is not null)
            {
                logger.LogInformation("[PERF] preview cache HIT chat={ChatId} pages={PageCount} key={RequestKey}",
                    request.ChatId, cached.PageCount, requestKey);
                return new ExportPreviewResponse
                {
                    Success = true,
                    PreviewId = cached.PreviewId,
                    PageCount = cached.PageCount
                };
            }

            logger.LogInformation("[PERF] preview cache MISS chat={ChatId} key={RequestKey}", request.ChatId, requestKey);

            var hydrateTimer = Stopwatch.StartNew();
            // The preview is capped at 500 messages and the entitlement cutoff is applied, so it
            // can hold fewer messages than a full export. The empty string is the watermark line,
            // which the cache key leaves out. The GUID is a fresh per-request job id, also not
            // part of the key.
            var exportRequest = await hydrator.HydrateAsync(request.DeviceUdid, request.ChatId, template,
                request.ViewId, request.FilterFrom, request.FilterTo,
                string.Empty, Guid.NewGuid().ToString(), gates,
                packageInArchive: false, cancellationToken: cancellationToken,
                messageLimit: 500,
                entitlementCutoff: MessageWindowPolicy.ResolveExportCutoff(entitlements, DateTime.UtcNow))
                .ConfigureAwait(false);
            hydrateTimer.Stop();

            // Render the PDF into a MemoryStream so we have the bytes we cache.
            var renderTimer = Stopwatch.StartNew();
            using var buffer = new MemoryStream();
            // A preview render: pages carry the PREVIEW stamp and placeholder digests.
            var info = await engine.RenderToStreamAsync(exportRequest, buffer, isPreview: true, cancellationToken)
                .ConfigureAwait(false);
            renderTimer.Stop();

            // ToArray copies the buffer, so the cached bytes outlive the using-scoped stream.
            var pdfBytes = buffer.ToArray();

            // Page count is needed by the client to enable Prev/Next.
            var pageCountTimer = Stopwatch.StartNew();
            var pageCount = rasterizer.GetPageCount(pdfBytes);
            pageCountTimer.Stop();

            // A zero-page render is never stored, so PreviewId stays null and the client gets no
            // id to page through.
            var previewId = pageCount > 0
                ? previewCache.Store(request.DeviceUdid, pdfBytes, pageCount, requestKey,
                    AttachmentLinkTargetResolver.Resolve(exportRequest))
                : null;

            // The total here sums the three timed phases only; template lookup and caching are not
            // included.
            logger.LogInformation("[PERF] preview chat={ChatId} messages={MessageCount} attachments={AttachmentCount} pages={PageCount} hydrate={HydrateMs}ms render={RenderMs}ms pageCount={PageCountMs}ms total={TotalMs}ms",
                request.ChatId, exportRequest.Messages.Count, exportRequest.Attachments.Count, pageCount,
                hydrateTimer.ElapsedMilliseconds, renderTimer.ElapsedMilliseconds,
                pageCountTimer.ElapsedMilliseconds,
                hydrateTimer.ElapsedMilliseconds + renderTimer.ElapsedMilliseconds + pageCountTimer.ElapsedMilliseconds);

            return new ExportPreviewResponse
            {
                Success = true,
                Failures = info.Failures,
                TotalMessagesAttempted = info.TotalMessagesAttempted,
                PreviewId = previewId,
                PageCount = pageCount
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the live template merged onto a per-request <paramref name="override"/>:
    /// presentation-on-export preview previews the in-flight settings without
    /// persisting them. Identity (Id/Name/Description/IsBuiltIn/Category/timestamps) always
    /// comes from the stored row so a stray override can't change which template the export
    /// represents — only the rendering fields the caller deliberately staged.
    /// </summary>
    internal static ExportTemplate ApplyTemplateOverride(ExportTemplate stored, ExportTemplate? @override)
    {
        if (@override is null) return stored;
        // Copies the override, then overwrites the identity fields from the stored row, so neither
        // input object is mutated.
        var merged = @override.ShallowCopy();
        merged.Id = stored.Id;
        merged.Name = stored.Name;
        merged.Description = stored.Description;
        merged.IsBuiltIn = stored.IsBuiltIn;
        merged.Category = stored.Category;
        merged.CreatedAt = stored.CreatedAt;
        merged.ModifiedAt = stored.ModifiedAt;
        return merged;
    }

    /// <summary>
    /// Deterministic content key for the render-result cache. Covers exactly what
    /// feeds <see cref="ExportRequestHydrator.HydrateAsync"/>: device, chat, view, output mode,
    /// filter window, the effective gates, and the template — by id *and* a hash of its rendering
    /// settings (so an edited template, or a per-request <c>TemplateOverride</c>, invalidates
    /// the cache). The watermark line is deliberately excluded.
    /// The per-export <c>ExportJobId</c> is fresh on every request and is not part of the key.
    /// </summary>
    internal static string BuildRequestKey(WebExportRequest request, ExportTemplate template, ExportRenderGates gates)
    {
        // InvariantCulture keeps the key stable across server cultures. Null filter dates render
        // as empty segments, so "no filter" gets a key of its own, e.g. "d|c|v|||Pdf|…".
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{request.DeviceUdid}|{request.ChatId}|{request.ViewId}|{request.FilterFrom?.Ticks}|{request.FilterTo?.Ticks}|{request.OutputMode}"
            + $"|{template.Id}|{template.GetSettingsHash()}"
            + $"|{gates}");
    }

    internal static Task<IResult> GetPreviewPage(
        string previewId,
        int pageIndex,
        IPreviewRenderCache previewCache,
        PreviewPageRasterizer rasterizer,
        HttpContext ctx,
        CancellationToken cancellationToken)
    {
        // The index is only checked for being negative here. An index past the last page falls
        // through to the rasterizer, whose failure yields 404.
        if (string.IsNullOrWhiteSpace(previewId) || pageIndex < 0)
            return Task.FromResult<IResult>(Results.BadRequest());

        // Expired or unknown ids get 404, unlike the links route, which returns an empty success.
        if (!previewCache.TryGet(previewId, out var entry) || entry is null)
            return Task.FromResult<IResult>(Results.NotFound());

        if (!rasterizer.TryRenderPageToPng(entry.PdfBytes, pageIndex, out var png, cancellationToken) || png is null)
            return Task.FromResult<IResult>(Results.NotFound());

        // The response is cacheable per-page for a short while, so flipping back and forward
        // between recently seen pages needs no round-trip. Served via Results.Bytes with
        // Content-Type PNG.
        ctx.Response.Headers["X-Content-Type-Options"] = NoSniffValue;
        // The private directive keeps shared proxies from storing one device's page images.
        ctx.Response.Headers["Cache-Control"] = $"private, max-age={PreviewPageCacheMaxAgeSeconds}";
        return Task.FromResult<IResult>(Results.Bytes(png, contentType: "image/png"));
    }

    /// <summary>
    /// Returns the linked, URI-bearing annotations for one cached preview page, hit-testable as
    /// fractions of the page (bottom-left origin — the UI flips Y for its own canvas). Read on
    /// demand by the thumbnail pager so the preview protocol stays per-page PNGs rather than one
    /// PNG plus N auxiliary layout objects in a single response.
    /// </summary>
    internal static Task<IResult> GetPreviewPageLinks(
        string previewId,
        int pageIndex,
        IPreviewRenderCache previewCache,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        return HandlerInvoker.RunAsync(logger, nameof(GetPreviewPageLinks), () =>
        {
            // Bad input, an expired id and a non-linked page all give the same empty success
            // response, so the pager never has to treat a missing hotspot layer as an error.
            if (string.IsNullOrWhiteSpace(previewId) || pageIndex < 0
                || !previewCache.TryGet(previewId, out var entry) || entry is null)
            {
                // No cached preview (expired/never rendered): zero hotspots, not an error — a
                // non-linked page and a stale id both simply mean "nothing clickable here".
                return Task.FromResult(new ExportPreviewLinksResponse { Success = true });
            }

            var hotspots = new List<PreviewLinkHotspot>();
            foreach (var rect in PdfLinkAnnotationReader.ReadPage(entry.PdfBytes, pageIndex))
            {
                // Only links whose URI maps to an attachment stored with the preview become
                // hotspots; every other link annotation is skipped.
                if (!entry.AttachmentIdsByLinkTarget.TryGetValue(rect.Uri, out var attachmentId))
                    continue;
                hotspots.Add(new PreviewLinkHotspot(attachmentId, rect.Uri,
                    rect.LeftPercent, rect.TopPercent, rect.WidthPercent, rect.HeightPercent));
            }

            return Task.FromResult(new ExportPreviewLinksResponse
            {
                Success = true,
                Hotspots = hotspots
            });
        }, cancellationToken);
    }
}
