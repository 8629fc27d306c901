using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Core.Models.Export;

/// <summary>
/// One template and one set of gates apply to every conversation in the batch; only the
/// per-conversation data varies.
/// </summary>
public class BatchExportRequest
{
    public required ExportTemplate Template { get; init; }
    public required IReadOnlyList<SingleConversationExport> Conversations { get; init; }
    public required string OutputFolder { get; init; }
    /// <summary>
    /// Left unset, this takes the enum's default member.
    /// </summary>
    public BatchOutputMode OutputMode { get; init; }

    /// <summary>
    /// Shared device provenance footer — same for every conversation in the batch
    /// </summary>
    public DeviceProvenanceInfo? DeviceProvenance { get; init; }

    /// <summary>
    /// Starting Bates number for the first conversation
    /// </summary>
    public int? BatesStartNumberOverride { get; init; }

    /// <summary>
    /// Chain-of-custody gates (see <see cref="ExportRenderGates"/>). Defaults to <see cref="ExportRenderGates.AllEnabled"/>.
    /// </summary>
    public ExportRenderGates RenderGates { get; init; } = ExportRenderGates.AllEnabled;

    /// <summary>
    /// Optional export-event identifier.
    /// </summary>
    public string? ExportId { get; init; }
}

/// <summary>
/// Carries the per-conversation part of an export request; batch-wide settings stay on the parent
/// request.
/// </summary>
public class SingleConversationExport
{
    public required Chat Chat { get; init; }
    public required IReadOnlyList<Message> Messages { get; init; }
    public required IReadOnlyList<ExportAttachmentInfo> Attachments { get; init; }
    public required IReadOnlyDictionary<string, ExportContactInfo> ContactsById { get; init; }

    /// <summary>
    /// Both bounds are optional; either may be null to leave that side of the range open.
    /// </summary>
    public DateTime? FilterFrom { get; init; }
    public DateTime? FilterTo { get; init; }

    /// <summary>
    /// Optional repair view identifier.
    /// </summary>
    public string? ViewId { get; init; }

    /// <summary>
    /// Effective redaction sets for this conversation
    /// </summary>
    public IReadOnlyDictionary<string, Redaction.EffectiveRedactionSet>? EffectiveRedactions { get; init; }
}
