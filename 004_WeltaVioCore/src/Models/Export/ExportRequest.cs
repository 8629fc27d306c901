using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Core.Models.Export;

/// <summary>
/// This describes one conversation with its output path; batch exports carry the shared settings on
/// BatchExportRequest instead.
/// </summary>
public class ExportRequest
{
    public required ExportTemplate Template { get; init; }
    public required Chat Chat { get; init; }
    public required IReadOnlyList<Message> Messages { get; init; }
    public required IReadOnlyList<ExportAttachmentInfo> Attachments { get; init; }
    public required IReadOnlyDictionary<string, ExportContactInfo> ContactsById { get; init; }
    public IReadOnlyDictionary<string, string>? LinkPreviewThumbnailPaths { get; init; }
    public required string OutputPath { get; init; }

    public DeviceProvenanceInfo? DeviceProvenance { get; init; }
    public int? BatesStartNumberOverride { get; init; }
    public int FrontMatterPageCount { get; init; }
    public DateTime? FilterFrom { get; init; }
    public DateTime? FilterTo { get; init; }

    /// <summary>
    /// When set, messages after this timestamp were withheld from the caller's export range.
    /// </summary>
    public DateTime? EntitlementCutoff { get; init; }

    /// <summary>
    /// Count of messages withheld due to the entitlement cutoff.
    /// </summary>
    public int WithheldMessageCount { get; init; }

    /// <summary>
    /// True if the export's message scope excluded messages because of the entitlement cutoff.
    /// </summary>
    public bool ScopeWasLimitedByEntitlement =>
        EntitlementCutoff.HasValue && WithheldMessageCount > 0;
    public bool PackageInArchive { get; init; }
    /// <summary>
    /// Unlike the other properties this one has a setter, so it can change after the request is
    /// built.
    /// </summary>
    public int TrailerPageCount { get; set; }

    /// <summary>
    /// Chain-of-custody render gates for this export. Defaults to all-enabled.
    /// </summary>
    public ExportRenderGates RenderGates { get; init; } = ExportRenderGates.AllEnabled;

    /// <summary>
    /// True when the template requests archival PDF output and the gate permits it.
    /// </summary>
    public bool PdfAEnabled =>
        Template.OutputFormatPdfA && RenderGates.PdfArchivalFormatEnabled;

    /// <summary>
    /// Optional repair view identifier.
    /// </summary>
    public string? ViewId { get; init; }

    /// <summary>
    /// Optional export-event identifier.
    /// </summary>
    public string? ExportId { get; init; }

    /// <summary>
    /// Optional override of the Bates range rendered for this export.
    /// </summary>
    public string? BatesRange { get; init; }

    /// <summary>
    /// Effective redaction sets for this conversation
    /// </summary>
    public IReadOnlyDictionary<string, Redaction.EffectiveRedactionSet>? EffectiveRedactions { get; init; }

    /// <summary>
    /// When true, no per-view repair watermark is stamped.
    /// </summary>
    public bool SuppressPreviewWatermark { get; init; }
}
