/*
 * Holds one export job's fixed identity and output details, plus the status, result and error
 * fields that ExportJobRegistry updates as the job ends.
 */
using WeltaVio.Core.Diagnostics;

namespace WeltaVio.Service.Export;

/// <summary>Server-side state for an asynchronous GUI export job.</summary>
public sealed class ExportJobState
{
    public required string ExportId { get; init; }

    public required string DeviceUdid { get; init; }

    public required string Mode { get; init; }

    public required string ContentType { get; init; }

    public required string SuggestedFileName { get; init; }

    public ExportJobStatus Status { get; set; } = ExportJobStatus.Queued;

    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Replaced by a host-linked source when the registry accepts the job, so tokens taken before
    /// registration do not see host shutdown.
    /// </summary>
    public CancellationTokenSource CancellationSource { get; internal set; } = new();

    public string? OutputPath { get; set; }

    public ExportResult? Result { get; set; }

    public string? ErrorMessage { get; set; }
}
