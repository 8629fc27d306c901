using WeltaVio.Core.Attributes;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Devices.Contracts.Models;
using System.Text.Json.Serialization;

namespace WeltaVio.Core.IPC.Events;


[MessageContract(Version = "1.0.0")]
public class BackupCompletedEvent : EventBase
{
    /// <summary>
    /// Duration of the backup in seconds, as a fractional value.
    /// </summary>
    public double BackupDurationSeconds { get; set; }
    public long StorageUsed { get; set; }
    public DateTime CompletedAt { get; set; }  // Server time
    public bool WasStorageOptimized { get; set; }

    // Size fields (always populated, even when no optimization happens)
    public long UnoptimizedSizeBytes { get; set; }
    /// <summary>
    /// BytesSaved is UnoptimizedSizeBytes minus this, e.g. 500 minus 320 gives 180 saved.
    /// </summary>
    public long ActualSizeBytes { get; set; }

    // Mid-backup trigger and sweep savings: top-level totals across all domains,
    // plus a per-domain map so a caller can break them down.
    public long MidBackupBytesSaved { get; set; }
    /// <summary>
    /// Counts files stubbed during the backup, apart from the sweep counts below.
    /// </summary>
    public int MidBackupFilesStubbed { get; set; }
    public long SweepBytesSaved { get; set; }
    public int SweepFilesStubbed { get; set; }
    /// <summary>
    /// Null when no breakdown is sent; the totals above still hold the sums.
    /// </summary>
    public Dictionary<string, DomainSavings>? DomainBreakdown { get; set; }
    /// <summary>
    /// Number of files backed up in this run.
    /// </summary>
    public int FilesBackedUp { get; set; }

    // BackupResultType enum - serialized as int for wire compatibility
    public int BackupType { get; set; }

    /// <summary>
    /// Optional free text alongside ErrorCode; null when the backup succeeded.
    /// </summary>
    public string? ErrorMessage { get; set; }

    // Wire-level error codes prevent unstructured error messages from reaching the UI layer.
    public BackupErrorCode? ErrorCode { get; set; }

    /// <summary>
    /// High-water mark of bytes reported for this backup.
    /// </summary>
    public long HighWaterMarkBytes { get; set; }

    public long ExtractionDbSizeBytes { get; set; }

    /// <summary>
    /// Footprint left at rest, reported separately from ActualSizeBytes.
    /// </summary>
    public long RestingFootprintBytes { get; set; }

    // Computed - not serialized
    [JsonIgnore]
    public long BytesSaved => UnoptimizedSizeBytes - ActualSizeBytes;
}
