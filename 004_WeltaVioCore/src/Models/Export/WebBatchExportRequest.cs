using WeltaVio.Core.Models.Enums;

namespace WeltaVio.Core.Models.Export;

/// <summary>
/// Request to export multiple conversations using a single template.
/// </summary>
public sealed record WebBatchExportRequest(
    string DeviceUdid,
    IReadOnlyList<string> ChatIds,
    string TemplateId,
    string? ViewId,
    BatchOutputMode BatchMode,
    ExportRenderGates Gates);
