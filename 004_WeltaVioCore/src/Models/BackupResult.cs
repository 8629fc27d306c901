/*
 * Holds the outcome of one backup run: the success flag, message, optional structured error code,
 * output path, duration, transfer counts and mid-backup stubbing savings.
 */
using WeltaVio.Core.IPC.Events;
using WeltaVio.Devices.Contracts.Models;

namespace WeltaVio.Core.Models;

public class BackupResult
{
    public bool Success { get; set; }

    public string? Message { get; set; }

    // Structured error code; null when no code applies.
    public BackupErrorCode? ErrorCode { get; set; }

    public string? BackupPath { get; set; }

    public TimeSpan Duration { get; set; }

    // Mid-backup stubbing totals.
    public long MidBackupBytesSaved { get; set; }
    public int MidBackupFilesStubbed { get; set; }

    public int FilesBackedUp { get; set; }

    /// <summary>
    /// Nullable, so a run with no throughput value reports null rather than zero.
    /// </summary>
    public double? BackupThroughputBytesPerSec { get; set; }

    public long BytesReceived { get; set; }

    public long WireBytesReceived { get; set; }

    public long WireBytesWritten { get; set; }

    public int WireFilesReceived { get; set; }

    public bool IsTransientRetry { get; set; }
}
