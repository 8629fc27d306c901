using System;

using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Core.Models.Export;

/// <summary>
/// Normalized input accepted by <see cref="Interfaces.INativeExportService.RenderPdfToMemoryAsync(WebExportRequest)"/>
/// and <see cref="Interfaces.INativeExportService.RenderImageToMemoryAsync(WebExportRequest)"/>.
/// </summary>
/// <remarks>
/// <para>
/// The request never names an output path. The renderer surfaces the bytes on
/// <see cref="WebExportResponse"/>; the caller decides transport.
/// </para>
/// <para>
/// <see cref="Gates"/> is the set of gates the caller wants enforced for this render:
/// <see cref="ExportRenderGates.BurnRedactions"/>,
/// <see cref="ExportRenderGates.HideDeleted"/>, and
/// <see cref="ExportRenderGates.HideEdited"/>.
/// </para>
/// <para>
/// Equality compares the template override through <see cref="OverrideHash"/>, not by reference.
/// </para>
/// </remarks>
public sealed record WebExportRequest(
    string DeviceUdid,
    string ChatId,
    string TemplateId,
    string? ViewId,
    DateTime? FilterFrom,
    DateTime? FilterTo,
    ExportOutputMode OutputMode,
    ExportRenderGates Gates
) {
    /// <summary>
    /// Optional per-request template override. Setting it also sets <see cref="OverrideHash"/>.
    /// </summary>
    public ExportTemplate? TemplateOverride {
        // The field keyword stores the override; the init accessor below also derives OverrideHash
        // from it, so the two always move together.
        get;
        init {
            field = value;
            // A null override yields a null hash, so two requests without an override compare
            // equal on this member.
            OverrideHash = value?.GetSettingsHash();
        }
    }

    /// <summary>
    /// Settings hash of <see cref="TemplateOverride"/>, populated by its init accessor.
    /// </summary>
    public string? OverrideHash {
        get;
        // The private init means callers cannot set a hash that disagrees with the override. A
        // with-expression copies both values unless TemplateOverride is set again.
        private init;
    }

    /// <summary>
    /// This replaces the record-generated equality so the override is compared by its settings
    /// hash, not by reference. Two separately built templates with the same settings make equal
    /// requests.
    /// </summary>
    public bool Equals(WebExportRequest? other) =>
        other is not null
        && DeviceUdid == other.DeviceUdid
        && ChatId == other.ChatId
        && TemplateId == other.TemplateId
        && ViewId == other.ViewId
        && FilterFrom == other.FilterFrom
        && FilterTo == other.FilterTo
        && OutputMode == other.OutputMode
        && Gates == other.Gates
        && OverrideHash == other.OverrideHash;

    /// <summary>
    /// Gates is left out here. That keeps the hash consistent with Equals, because requests that
    /// differ only in Gates simply share a bucket.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(DeviceUdid, ChatId, TemplateId, ViewId, FilterFrom, FilterTo, OutputMode, OverrideHash);
}
