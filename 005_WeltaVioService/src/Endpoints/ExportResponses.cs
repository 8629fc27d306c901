using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Core.Models;

namespace WeltaVio.Service.Endpoints;

public sealed class ExportTemplatesResponse : ResponseBase
{
    public IReadOnlyList<ExportTemplate> Templates { get; set; } = Array.Empty<ExportTemplate>();
    public Guid? DefaultTemplateId { get; set; }
}

public sealed class ExportTemplateResponse : ResponseBase
{
    public ExportTemplate? Template { get; set; }
}

public sealed class ExportTemplateMutationResponse : ResponseBase;

public sealed record ExportTemplateIdRequest(Guid TemplateId);

public sealed class ExportStartResponse : ResponseBase
{
    public string ExportId { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public string SuggestedFileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
}

/// <summary>
/// On a cache hit only Success, PreviewId and PageCount are filled in.
/// </summary>
public sealed class ExportPreviewResponse : ResponseBase
{
    /// <summary>
    /// Defaults to empty so clients never see null. On a cache hit it stays empty even if the first
    /// render had failures.
    /// </summary>
    public IReadOnlyList<RenderFailure> Failures { get; set; } = Array.Empty<RenderFailure>();
    public int TotalMessagesAttempted { get; set; }
    /// <summary>
    /// Server-side preview-cache id; pass to <c>GET api/export/preview-page/{previewId}/{pageIndex}</c>
    /// to retrieve a specific page as PNG. Null when the export produced no pages — the UI
    /// should disable the pager rather than poll for one.
    /// </summary>
    public string? PreviewId { get; set; }
    /// <summary>
    /// Zero goes together with a null PreviewId. Valid page indexes run from 0 to PageCount − 1.
    /// </summary>
    public int PageCount { get; set; }
}

/// <summary>
/// A clickable rectangle on a preview page that resolves to an attachment. <see cref="Target"/>
/// is the link URI found in the PDF; the UI uses <see cref="AttachmentId"/> to fetch the attachment.
/// </summary>
public sealed record PreviewLinkHotspot(
    string AttachmentId,
    string Target,
    double LeftPercent,
    double TopPercent,
    double WidthPercent,
    double HeightPercent);

public sealed class ExportPreviewLinksResponse : ResponseBase
{
    /// <summary>Fractions (0..1) of the page, bottom-left origin — TopPercent is measured from
    /// the bottom edge. The UI flips Y for its own canvas.</summary>
    public IReadOnlyList<PreviewLinkHotspot> Hotspots { get; set; } = Array.Empty<PreviewLinkHotspot>();
}

public sealed class ExportResultResponse : ResponseBase
{
    public string Status { get; set; } = string.Empty;
    public IReadOnlyList<RenderFailure> Failures { get; set; } = Array.Empty<RenderFailure>();
    public int TotalMessagesAttempted { get; set; }
}

public sealed class ExportCancelResponse : ResponseBase;

public sealed record ExportJobIdRequest(string ExportId);
