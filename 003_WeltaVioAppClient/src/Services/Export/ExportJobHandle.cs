using WeltaVio.Core.Models.Enums;

namespace WeltaVio.App.Client.Services.Export;

/// <summary>The Service's handle for a started export job.</summary>
public sealed record ExportJobHandle(string ExportId, ExportOutputMode Mode, string? SuggestedFileName, string? ContentType);
