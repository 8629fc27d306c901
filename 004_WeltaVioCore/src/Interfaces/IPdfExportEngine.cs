/*
 * Renders ExportRequests to PDF. Single and batch exports can report ExportProgress and return
 * ExportResults. RenderToStreamAsync writes into a stream the caller supplies and returns
 * PreviewRenderInfo. RenderPdfAsync returns bytes, which WritePdfToFileAsync can then save to a
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.Models.Export;
namespace WeltaVio.Core.Interfaces;

/// <summary>
/// Renders one or many conversations into PDF.
/// </summary>
public interface IPdfExportEngine
{
    Task<ExportResult> ExportAsync(ExportRequest request, IProgress<ExportProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>Per-conversation rendering of a batch.</summary>
    Task<IReadOnlyList<ExportResult>> ExportBatchAsync(BatchExportRequest request, IProgress<ExportProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Overload with no compose-progress callback; isPreview marks the render as a preview.
    /// </summary>
    Task<PreviewRenderInfo> RenderToStreamAsync(ExportRequest request, Stream outputStream, bool isPreview, CancellationToken cancellationToken = default);

    /// <param name="composeProgress">Optional compose progress fractions.</param>
    Task<PreviewRenderInfo> RenderToStreamAsync(ExportRequest request, Stream outputStream, bool isPreview, IProgress<double>? composeProgress, CancellationToken cancellationToken = default);

    /// <summary>
    /// The watermark flag selects whether the rendered bytes carry a watermark.
    /// </summary>
    Task<byte[]> RenderPdfAsync(ExportRequest request, bool watermark, CancellationToken cancellationToken = default);

    Task WritePdfToFileAsync(byte[] pdfBytes, string outputPath, CancellationToken cancellationToken = default);
}
