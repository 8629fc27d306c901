namespace WeltaVio.Devices.Contracts.Models.Dtos;

/// <summary>
/// Extraction timings for one device.
/// </summary>
public class ExtractionTimingsDto
{
    /// <summary>
    /// Top-level phase timings.
    /// </summary>
    public List<ExtractionPhaseTimingDto> PhaseTimings { get; set; } = [];

    /// <summary>
    /// Per-chat and per-category sub-phase timings (see ExtractionPhaseRecorder.SubPhaseTimings).
    /// </summary>
    public List<ExtractionPhaseTimingDto> SubPhaseTimings { get; set; } = [];

    /// <summary>
    /// Backup phase timings.
    /// </summary>
    public List<ExtractionPhaseTimingDto> BackupPhaseTimings { get; set; } = [];

    /// <summary>
    /// Total message count.
    /// </summary>
    public long? MessageCount { get; set; }

    /// <summary>
    /// Total chat count.
    /// </summary>
    public long? ChatCount { get; set; }

    /// <summary>
    /// Total attachment count.
    /// </summary>
    public long? AttachmentCount { get; set; }
}
