/*
 * Bundles everything one render chunk needs into one record: the export request, a template
 * renderer that yields QuestPDF container actions, a logger, a bubble column width and two mode
 * flags.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.Logging;
using WeltaVio.Core.Models.Emoji;
using WeltaVio.Core.Models.Export;
using WeltaVio.Core.Models.TelegramData;
using WeltaVio.Core.Rendering;

namespace WeltaVio.Export.Documents;

public sealed record RenderChunkContext
{
    public required ExportRequest Request { get; init; }
    public required ITemplateRenderer<Action<IContainer>> Renderer { get; init; }
    /// <summary>
    /// The record is init-only, but this list stays mutable, so code holding the same context
    /// appends to one shared list.
    /// </summary>
    public required List<RenderFailure> Failures { get; init; }
    public required ILogger Logger { get; init; }
    public required bool ForceAllPlaceholders { get; init; }
    public required Exception? SafeModeOriginalException { get; init; }
    public required float BubbleColumnWidthPt { get; init; }
}
