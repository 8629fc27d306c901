using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
using System.Text.Json.Serialization;

namespace WeltaVio.Core.Models;

/// <summary>
/// One stored record of a finished or failed backup attempt, with size, savings, traffic and timing
/// figures.
/// </summary>
public class BackupHistoryEntry
{
    public string BackupId { get; set; } = string.Empty;
    public DeviceTransport Medium { get; set; }
    public Device? Device { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public bool Success { get; set; }
    public BackupType Type { get; set; }
    public long BackupSizeBytes { get; set; }
    public int FilesBackedUp { get; set; }
    public string? ErrorMessage { get; set; }
    public string? BackupPath { get; set; }

    // Storage optimization metrics.
    public bool WasStorageOptimized { get; set; }
    public long UnoptimizedSizeBytes { get; set; }
    public long ActualSizeBytes { get; set; }
    /// <summary>
    /// Goes negative when the actual size is larger than the unoptimized size; not serialized.
    /// </summary>
    [JsonIgnore] public long BytesSaved => UnoptimizedSizeBytes - ActualSizeBytes;

    // Mid-backup stubbing breakdown.
    public long MidBackupBytesSaved { get; set; }
    public int MidBackupFilesStubbed { get; set; }

    // Post-backup sweep results.
    public long SweepBytesSaved { get; set; }
    public int SweepFilesStubbed { get; set; }

    // Per-domain savings breakdown, keyed by domain identifier.
    public Dictionary<string, DomainSavings>? DomainBreakdown { get; set; }

    public long HighWaterMarkBytes { get; set; }

    // Disk footprint of the extraction database after this backup.
    public long ExtractionDbSizeBytes { get; set; }

    // Bytes resting on the host after this backup.
    public long RestingFootprintBytes { get; set; }

    // Message and attachment row counts from this backup's extraction.
    public long MessageCount { get; set; }
    public long AttachmentCount { get; set; }

    // Duration of the preparing stage, in seconds.
    public double? PreparingDurationSeconds { get; set; }

    // Byte throughput of the backup, in bytes per second.
    public double? BackupThroughputBytesPerSec { get; set; }

    /// <summary>Data volume (bytes) received from the device during this backup.</summary>
    public long BytesReceived { get; set; }

    /// <summary>Bytes received over the wire in this backup.</summary>
    public long WireBytesReceived { get; set; }

    /// <summary>Bytes written over the wire in this backup.</summary>
    public long WireBytesWritten { get; set; }

    /// <summary>Files received over the wire in this backup.</summary>
    public int WireFilesReceived { get; set; }

    // Wall-clock duration. Null when StartTime is unset.
    [JsonIgnore] public TimeSpan? Duration => StartTime == default ? null : EndTime - StartTime;
}
