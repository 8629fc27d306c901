/*
 * Turns each export operation into one call on a shared transport: listing and changing templates,
 * starting jobs, reading results, fetching preview pages and artifacts, and cancelling. Most
 * methods POST a body to a fixed /api/export path and boil the typed response down. Template
 * changes become a success flag, job starts become an ExportJobHandle through ToHandle, and a
 * missing result becomes an exception. Previewing is two-step: GetPreviewAsync returns a preview
 * id and page count, and pages and their link hotspots are then fetched by that id and a page
 * index starting at 0.
 */
using WeltaVio.Core.Api;
using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;

namespace WeltaVio.App.Client.Services.Export;

internal sealed class HttpExportClient : IExportClient
{
    /// <summary>
    /// Every request goes through this one transport, which is built from the HttpClient, token
    /// store and active-device provider; this class keeps no other state.
    /// </summary>
    private readonly ExportRpcTransport _transport;

    /// <summary>Test seam: accepts an optional delay that is handed to the transport.</summary>
    internal HttpExportClient(HttpClient httpClient, InMemoryTokenStore tokenStore, IActiveDeviceProvider activeDevice,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
        : this(new ExportRpcTransport(httpClient, tokenStore, activeDevice, delay))
    {
    }

    internal HttpExportClient(ExportRpcTransport transport)
    {
        // A null transport fails here at construction instead of on the first request.
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public async Task<IReadOnlyList<ExportTemplate>> ListTemplatesAsync(CancellationToken ct = default)
    {
        var response = await _transport.PostAsync<ExportTemplatesResponse>("/api/export/templates", new { }, ct)
            .ConfigureAwait(false);
        // A null response reads as an empty list, so callers never receive null.
        return response?.Templates ?? Array.Empty<ExportTemplate>();
    }

    public async Task<ExportTemplate?> GetTemplateAsync(string templateId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(templateId);
        var templates = await ListTemplatesAsync(ct).ConfigureAwait(false);
        // The list is filtered on the client because there is no per-id request. Guid.ToString
        // gives lowercase hyphenated text, and the comparison ignores case, so an uppercase id
        // still matches; braced or unhyphenated forms do not.
        return templates.FirstOrDefault(t => string.Equals(t.Id.ToString(), templateId, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<Guid?> GetDefaultTemplateIdAsync(CancellationToken ct = default)
    {
        // This repeats the ListTemplatesAsync request, so reading templates and the default costs
        // two round trips.
        var response = await _transport.PostAsync<ExportTemplatesResponse>("/api/export/templates", new { }, ct)
            .ConfigureAwait(false);
        return response?.DefaultTemplateId;
    }

    public async Task<ExportTemplate?> CreateTemplateAsync(ExportTemplate template, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(template);
        var response = await _transport.PostAsync<ExportTemplateResponse>("/api/export/templates/create", template, ct)
            .ConfigureAwait(false);
        // A response without Success set to true yields null, even if it carries a template.
        return response is { Success: true } ? response.Template : null;
    }

    public async Task<bool> UpdateTemplateAsync(ExportTemplate template, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(template);
        var response = await _transport.PostAsync<ExportTemplateResponse>("/api/export/templates/update", template, ct)
            .ConfigureAwait(false);
        return response is { Success: true };
    }

    public async Task<bool> DeleteTemplateAsync(Guid templateId, CancellationToken ct = default)
    {
        var response = await _transport.PostAsync<ExportTemplateMutationResponse>(
            "/api/export/templates/delete", new { TemplateId = templateId }, ct).ConfigureAwait(false);
        return response is { Success: true };
    }

    public async Task<bool> SetDefaultTemplateAsync(Guid templateId, CancellationToken ct = default)
    {
        var response = await _transport.PostAsync<ExportTemplateMutationResponse>(
            "/api/export/templates/set-default", new { TemplateId = templateId }, ct).ConfigureAwait(false);
        return response is { Success: true };
    }

    public async Task<ExportJobHandle> StartExportAsync(WebExportRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var response = await _transport.PostAsync<ExportStartResponse>("/api/export/start", request, ct)
            .ConfigureAwait(false);
        // The request's own output mode is used only when the Service's Mode string cannot be
        // parsed.
        return ToHandle(response, request.OutputMode);
    }

    public async Task<ExportJobHandle> StartBatchExportAsync(WebBatchExportRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var response = await _transport.PostAsync<ExportStartResponse>("/api/export/start-batch", request, ct)
            .ConfigureAwait(false);
        // A batch falls back to an archive download rather than a mode taken from the request.
        return ToHandle(response, ExportOutputMode.ArchiveDownload);
    }

    public IDisposable SubscribeProgress(string exportId, Action<ExportProgress> onProgress)
    {
        ArgumentException.ThrowIfNullOrEmpty(exportId);
        ArgumentNullException.ThrowIfNull(onProgress);

        // After validation it returns a shared token whose Dispose does nothing; no request is
        // made and onProgress is not called here.
        return NoopSubscription.Instance;
    }

    public async Task<ExportResult> GetResultAsync(string exportId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(exportId);
        var response = await _transport.PostAsync<ExportResultResponse>(
            "/api/export/result", new ExportJobIdBody(exportId), ct).ConfigureAwait(false);
        // A null response and an explicit failure throw the same exception, so callers cannot tell
        // them apart.
        if (response is null || !response.Success)
        {
            throw new InvalidOperationException("The export did not complete (the Service reported no completed result for this job).");
        }
        // Only the failures and the attempted count come from the response; the first value is
        // always an empty string.
        return new ExportResult(string.Empty, response.Failures, response.TotalMessagesAttempted);
    }

    public async Task<IReadOnlyList<RenderFailure>> GetRenderFailuresAsync(string exportId, CancellationToken ct = default)
    {
        // Any exception from GetResultAsync propagates unchanged, including the one for an
        // incomplete job.
        var result = await GetResultAsync(exportId, ct).ConfigureAwait(false);
        return result.Failures;
    }

    public async Task<PreviewRenderInfo> GetPreviewInfoAsync(WebExportRequest request, CancellationToken ct = default)
    {
        // The preview id is dropped, so page images cannot be fetched from this result.
        var preview = await GetPreviewAsync(request, ct).ConfigureAwait(false);
        return preview.Info;
    }

    public async Task<ExportPreview> GetPreviewAsync(WebExportRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var response = await _transport.PostAsync<ExportPreviewResponse>(
            "/api/export/preview", request, ct).ConfigureAwait(false);
        int pageCount = response?.PageCount ?? 0;
        string? previewId = response?.PreviewId;
        // Pages only exist with a cache to page them out of; a pageless/idless response can't drive the viewer.
        if (pageCount <= 0 || string.IsNullOrWhiteSpace(previewId))
        {
            pageCount = 0;
            previewId = null;
        }

        var info = new PreviewRenderInfo(
            response?.Failures ?? Array.Empty<RenderFailure>(),
            response?.TotalMessagesAttempted ?? 0,
            pageCount);
        return new ExportPreview(info, previewId);
    }

    public Task<byte[]> GetPreviewPageBytesAsync(string previewId, int pageIndex, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(previewId);
        // Index 0 is allowed; there is no upper bound check against the preview's page count.
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        return _transport.GetBytesAsync(ApiEndpoints.Export.PreviewPageFor(previewId, pageIndex), ct);
    }

    public async Task<IReadOnlyList<PreviewLinkHotspot>> GetPreviewPageLinksAsync(string previewId, int pageIndex,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(previewId);
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        var response = await _transport.GetAsync<ExportPreviewLinksResponse>(
            ApiEndpoints.Export.PreviewPageLinksFor(previewId, pageIndex), ct).ConfigureAwait(false);
        // An unsuccessful or null response gives an empty list instead of throwing.
        if (response is null || !response.Success)
        {
            return Array.Empty<PreviewLinkHotspot>();
        }
        var absolute = new List<PreviewLinkHotspot>();
        // Each hotspot's Href is replaced with the URL the transport builds from its AttachmentId;
        // whatever Href came over the wire is discarded, and all other fields are copied.
        absolute.AddRange(response.Hotspots.Select(h =>
            h with { Href = _transport.BuildAttachmentUrl(h.AttachmentId) }));
        return absolute;
    }

    public Task<byte[]> GetArtifactBytesAsync(string exportId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(exportId);
        return _transport.GetBytesAsync(ApiEndpoints.Export.ArtifactFor(exportId), ct);
    }

    public async Task CancelExportAsync(string exportId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(exportId);
        // The response is read but ignored, so the task completes whether or not the Service
        // reports success.
        await _transport.PostAsync<ExportCancelResponse>(
            "/api/export/cancel", new ExportJobIdBody(exportId), ct).ConfigureAwait(false);
    }

    private static ExportJobHandle ToHandle(ExportStartResponse? response, ExportOutputMode fallbackMode)
    {
        // A blank ExportId counts as a failed start, even when Success is true.
        if (response is null || !response.Success || string.IsNullOrWhiteSpace(response.ExportId))
        {
            throw new InvalidOperationException("The export could not be started (the Service returned no job handle).");
        }

        // Enum.TryParse is case-sensitive here. "ArchiveDownload" parses, but "archivedownload" or
        // a null Mode falls back. A numeric string parses as that value even if the enum does not
        // define it.
        var mode = Enum.TryParse<ExportOutputMode>(response.Mode, out var parsed) ? parsed : fallbackMode;
        return new ExportJobHandle(response.ExportId, mode, response.SuggestedFileName, response.ContentType);
    }

    // A small local body for the cancel/result calls.
    private sealed record ExportJobIdBody(string ExportId);

    private sealed class NoopSubscription : IDisposable
    {
        /// <summary>
        /// One shared instance is handed out, since disposing it has no effect.
        /// </summary>
        internal static readonly NoopSubscription Instance = new();

        public void Dispose()
        {
        }
    }
}
