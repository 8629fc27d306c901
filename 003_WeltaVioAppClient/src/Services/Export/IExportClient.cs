using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;

namespace WeltaVio.App.Client.Services.Export;

/// <summary>
/// WASM-side boundary to the Service's <c>/api/export/*</c> surface. All network/auth specifics stay behind this
/// interface.
/// </summary>
public interface IExportClient
{
    // Templates ---------------------------------------------------------------

    Task<IReadOnlyList<ExportTemplate>> ListTemplatesAsync(CancellationToken ct = default);

    /// <summary>
    /// The id is matched as a string, case-insensitively, against the listed templates; null when
    /// none match.
    /// </summary>
    Task<ExportTemplate?> GetTemplateAsync(string templateId, CancellationToken ct = default);

    /// <summary>The server-defaulted template id.</summary>
    Task<Guid?> GetDefaultTemplateIdAsync(CancellationToken ct = default);

    /// <summary>Null when the Service refuses the template.</summary>
    Task<ExportTemplate?> CreateTemplateAsync(ExportTemplate template, CancellationToken ct = default);

    /// <summary>
    /// True only when the Service reports success; a null response reads as false.
    /// </summary>
    Task<bool> UpdateTemplateAsync(ExportTemplate template, CancellationToken ct = default);

    /// <summary>
    /// True only when the Service reports success.
    /// </summary>
    Task<bool> DeleteTemplateAsync(Guid templateId, CancellationToken ct = default);

    /// <summary>
    /// True only when the Service reports success.
    /// </summary>
    Task<bool> SetDefaultTemplateAsync(Guid templateId, CancellationToken ct = default);

    // Export -------------------------------------------------------------------

    /// <summary>
    /// Starts an export on the Service and returns its job handle. Throws when the Service refuses the start.
    /// </summary>
    Task<ExportJobHandle> StartExportAsync(WebExportRequest request, CancellationToken ct = default);

    /// <summary>Server-side batch export; falls back to an archive download.</summary>
    Task<ExportJobHandle> StartBatchExportAsync(WebBatchExportRequest request, CancellationToken ct = default);

    // Progress -----------------------------------------------------------------

    /// <summary>
    /// Subscribes to progress for an in-flight export. The caller disposes the returned token when done with it.
    /// </summary>
    IDisposable SubscribeProgress(string exportId, Action<ExportProgress> onProgress);

    /// <summary>The recorded per-message failures and attempted-message count for a finished export.</summary>
    Task<ExportResult> GetResultAsync(string exportId, CancellationToken ct = default);

    /// <summary>Convenience view of the failures in <see cref="GetResultAsync"/>.</summary>
    Task<IReadOnlyList<RenderFailure>> GetRenderFailuresAsync(string exportId, CancellationToken ct = default);

    // Preview ------------------------------------------------------------------

    /// <summary>Runs a preview export on the Service and returns its result.</summary>
    Task<PreviewRenderInfo> GetPreviewInfoAsync(WebExportRequest request, CancellationToken ct = default);

    /// <summary>Runs the preview export and returns its result including the preview session id the page images are
    /// fetched under. <see cref="GetPreviewInfoAsync"/> is the same call minus the id.</summary>
    Task<ExportPreview> GetPreviewAsync(WebExportRequest request, CancellationToken ct = default);

    /// <summary>Fetches one rendered preview page as bytes. <paramref name="previewId"/> comes from
    /// <see cref="GetPreviewAsync"/>.</summary>
    Task<byte[]> GetPreviewPageBytesAsync(string previewId, int pageIndex, CancellationToken ct = default);

    /// <summary>Fetches the link hotspots for one preview page as %-of-page regions. An unsuccessful response reads
    /// as an empty list.</summary>
    Task<IReadOnlyList<PreviewLinkHotspot>> GetPreviewPageLinksAsync(string previewId, int pageIndex,
        CancellationToken ct = default);

    // Artifact + cancel ---------------------------------------------------------

    /// <summary>The finished download as bytes.</summary>
    Task<byte[]> GetArtifactBytesAsync(string exportId, CancellationToken ct = default);

    /// <summary>
    /// Best-effort cancellation of an in-flight export.
    /// </summary>
    Task CancelExportAsync(string exportId, CancellationToken ct = default);
}

/// <summary>
/// The server-hosted rendered preview: the failures/attempted counts plus the session id the pages are fetched under.
/// A null <see cref="PreviewId"/> means there are no navigable page images (a failed/empty render).
/// </summary>
#if false // The same record with its members stands in ExportModels.cs; that one is built.
public sealed record ExportPreview(PreviewRenderInfo Info, string? PreviewId);
#endif
