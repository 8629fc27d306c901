using System;
using System.Collections.Generic;
using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.Models;

namespace WeltaVio.App.Client.Services.Export;

/// <summary>
/// The preview snapshot the export UI holds — the engine's <see cref="PreviewRenderInfo"/> tagged
/// with the server-owned <see cref="PreviewId"/>.
/// </summary>
/// <param name="Info">The engine preview result (page count + failures).</param>
/// <param name="PreviewId">The server-owned snapshot identifier, or null.</param>
public sealed record ExportPreview(PreviewRenderInfo Info, string? PreviewId)
{
    /// <summary>The "nothing previewed yet" value — zero pages, no id.</summary>
    public static ExportPreview Empty { get; } =
        new(new PreviewRenderInfo(Array.Empty<RenderFailure>(), TotalMessagesAttempted: 0, PageCount: 0), null);

    /// <summary>The number of previewable pages the engine produced.</summary>
    public int PageCount => Info.PageCount;

    /// <summary>
    /// True when a preview snapshot is held — the preview carries pages AND a server-owned id, so
    /// the iframe has something to point at.
    /// </summary>
    public bool HasPages => PageCount > 0 && !string.IsNullOrWhiteSpace(PreviewId);
}

/// <summary>Internal response-status base shared by the export RPC envelopes.</summary>
internal abstract class ExportResponseBase
{
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>Response envelope for the templates listing.</summary>
internal sealed class ExportTemplatesResponse : ExportResponseBase
{
    public IReadOnlyList<ExportTemplate> Templates { get; set; } = [];
    public Guid? DefaultTemplateId { get; set; }
}

/// <summary>Response envelope carrying one template.</summary>
internal sealed class ExportTemplateResponse : ExportResponseBase
{
    public ExportTemplate? Template { get; set; }
}

/// <summary>Response envelope for the default/delete mutations.</summary>
internal sealed class ExportTemplateMutationResponse : ExportResponseBase
{
}

/// <summary>Response envelope for an export start — an identifier, never a file path.</summary>
internal sealed class ExportStartResponse : ExportResponseBase
{
    public string ExportId { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public string SuggestedFileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
}

/// <summary>Response envelope for a preview render: only a page count + failures, no path/pixels.</summary>
internal sealed class ExportPreviewResponse : ExportResponseBase
{
    public int TotalMessagesAttempted { get; set; }
    public IReadOnlyList<RenderFailure> Failures { get; set; } = [];

    /// <summary>The server-owned snapshot id to hand the preview iframe.</summary>
    public string? PreviewId { get; set; }

    /// <summary>The number of pages in the snapshot.</summary>
    public int PageCount { get; set; }
}

internal sealed class ExportPreviewLinksResponse : ExportResponseBase
{
    public IReadOnlyList<PreviewLinkHotspot> Hotspots { get; set; } = [];
}

/// <summary>Response envelope for single/bulk export finalization.</summary>
internal sealed class ExportResultResponse : ExportResponseBase
{
    public int TotalMessagesAttempted { get; set; }
    public string Status { get; set; } = string.Empty;
    public IReadOnlyList<RenderFailure> Failures { get; set; } = [];
}

/// <summary>Response envelope for a cancellation signal.</summary>
internal sealed class ExportCancelResponse : ExportResponseBase
{
}
