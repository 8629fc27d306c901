using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Orchestration;

using System.Collections.Concurrent;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Service.Components;

/// <summary>
/// Per-device working state for one backup session; most members are plain settable properties with
/// no locking.
/// </summary>
public sealed class DeviceContext
{
    /// <summary>
    /// Backing field for <see cref="BackupAttemptTask"/>.
    /// </summary>
    internal Task? BackupAttemptTaskSlot;

    /// <summary>
    /// Backing field for <see cref="BackupCompletionSource"/>.
    /// </summary>
    internal TaskCompletionSource<BackupResult>? BackupCompletionSourceSlot;

    public required Device Device { get; set; }
    public required BackupOptions Options { get; set; }
    public BackupResult? BackupResult { get; set; }
    public string? BackupPath { get; set; }
    public string? LastError { get; set; }
    public ExtractionResult? ExtractionResult { get; set; }

    /// <summary>
    /// Resume point for recovery re-extraction.
    /// </summary>
    public ExtractionPhase? ResumeFromPhase { get; set; }
    public Dictionary<long, Contact>? HandleContacts { get; set; }
    public Dictionary<long, string>? ChatIdMap { get; set; }
    public IProgress<BackupProgress>? Progress { get; set; }
    public CancellationTokenSource? CancellationTokenSource { get; set; }

    /// <summary>
    /// Background backup attempt task for this device; read and written with volatile semantics.
    /// </summary>
    public Task? BackupAttemptTask
    {
        // Volatile access lets a reader on another thread see the latest task without taking a
        // lock.
        get => Volatile.Read(ref BackupAttemptTaskSlot);
        set => Volatile.Write(ref BackupAttemptTaskSlot, value);
    }

    /// <summary>
    /// Completion result for the current backup attempt; null while idle.
    /// </summary>
    public TaskCompletionSource<BackupResult>? BackupCompletionSource
    {
        get => Volatile.Read(ref BackupCompletionSourceSlot);
        set => Volatile.Write(ref BackupCompletionSourceSlot, value);
    }

    public DateTime? PreparingPhaseStartTime { get; set; }

    /// <summary>
    /// Wall-time of the most recent state entry for this device.
    /// </summary>
    public DateTime StateEntryTime { get; set; } = DateTime.UtcNow;
    public bool BackupProgressingPending { get; set; }

    internal BackupRunState Run { get; } = new();

    public IDisposable? SessionSleepBlock { get; set; }

    /// <summary>
    /// In-memory timing accumulator for the main phase sequence.
    /// </summary>
    public BackupStateTimingAccumulator StateTimings { get; } = new();

    /// <summary>
    /// Stashed trigger when an extraction can't start immediately because a
    /// backup is still running.
    /// Consumed when the backup exits. <c>null</c> when no extraction is
    /// waiting.
    /// </summary>
    public DeviceTrigger? PendingExtractionTrigger { get; set; }

    /// <summary>Wall-time of the most recent passcode-clear on this device.</summary>
    public DateTime? LastPasscodeClearedUtc { get; set; }

    /// <summary>Disk usage sampler; null when none is running.</summary>
    public BackupDiskUsageTracker? DiskUsageTracker { get; set; }

}
