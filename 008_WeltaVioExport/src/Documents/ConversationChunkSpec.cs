using System;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Rendering;

namespace WeltaVio.Export.Documents;

/// Per-chunk parameter pack for the conversation document composer.
/// All chunk-specific axes (<see cref="ChunkIndex"/> / <see cref="ChunkCount"/>,
/// watermark, ⟦PH⟧ policy) live here so a single doc composer feeds both the
/// no-chunk fast path (one chunk = the whole conversation, <see cref="Default"/>
/// equivalent to <c>ChunkIndex=0, ChunkCount=1, IsPreview=...</c>) and the
/// chunked path.
/// Keep the record focused: do NOT add per-chunk math helpers here.
public sealed record ConversationChunkSpec
{
    /// Zero-based index of THIS chunk inside the conversation chunk set.
    /// 0 on the no-chunk path.
    public int ChunkIndex { get; init; }

    /// Total number of chunks in the conversation chunk set.
    /// 1 on the no-chunk path.
    public int ChunkCount { get; init; }

    /// When true, the document is rendered as a preview.
    public bool IsPreview { get; init; }

    /// When true, the PDF is the FREE-tier on-device preview and the gradient
    /// watermark + QR strip stamp follow.
    public bool ApplyFreeWatermark { get; init; }

    /// License holder's display name, threaded into the
    /// running header band.
    public string? LicenseeName { get; init; }

    /// When true, every healthy parse-failed message renders as a
    /// styled ⟦PH⟧ card so a trusted third party can verify the
    /// largest-decodable-format invariant end-to-end.
    public bool ForceAllPlaceholders { get; init; }

    /// Safe-Mode degradation latch threaded into the per-context
    /// render. Null on the normal path.
    public Exception? SafeModeOriginalException { get; init; }

    /// Optional renderer override; null falls back to the singleton.
    public ITemplateRenderer<Action<QuestPDF.Infrastructure.IContainer>>? InjectedRenderer { get; init; }

    /// Optional logger for diagnostic logging on
    /// Safe-Mode failures. Null disables logging on the helper/render surface.
    public ILogger? Logger { get; init; }

    /// Convenience factory for the common "no chunking, single chunk"
    /// case. Returns a spec that delegates to the no-chunk fast path.
    public static ConversationChunkSpec Default(bool isPreview, ILogger? logger = null) =>
        new()
        {
            ChunkIndex = 0,
            ChunkCount = 1,
            IsPreview = isPreview,
            ApplyFreeWatermark = false,
            Logger = logger,
        };
}
