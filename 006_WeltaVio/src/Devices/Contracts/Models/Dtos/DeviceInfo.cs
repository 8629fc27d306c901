using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Devices.Contracts.Models.Dtos;

/// <summary>
/// Information about a connected iOS device.
/// </summary>
public class DeviceInfo
{
    /// <summary>
    /// Unique device identifier.
    /// </summary>
    public string Udid { get; set; } = string.Empty;

    /// <summary>
    /// User-assigned device name.
    /// </summary>
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>
    /// Device model identifier (e.g. "iPhone12,1").
    /// </summary>
    public string DeviceModel { get; set; } = string.Empty;

    /// <summary>
    /// iOS version (e.g. "18.3").
    /// </summary>
    public string ProductVersion { get; set; } = string.Empty;

    /// <summary>
    /// When the device was connected.
    /// </summary>
    public DateTime ConnectedAt { get; set; }

    /// <summary>
    /// Nullable, unlike ConnectedAt, so a missing sighting stays distinct from a default DateTime
    /// value.
    /// </summary>
    public DateTime? LastSeenUtc { get; set; }

    /// <summary>
    /// Current device state — set by DevicesService from the canonical DeviceStateSnapshot.
    /// </summary>
    public DeviceState DeviceState { get; set; }

    /// <summary>
    /// Backup progress percentage (0-100).
    /// </summary>
    public double Progress { get; set; }

    /// <summary>
    /// Currently processing file.
    /// </summary>
    public string CurrentFile { get; set; }

    /// <summary>
    /// Elapsed time of current backup.
    /// </summary>
    public TimeSpan ElapsedTime { get; set; }

    /// <summary>
    /// Last backup timestamp.
    /// </summary>
    public DateTime? LastBackupDate { get; set; }

    /// <summary>
    /// Last backup total duration.
    /// </summary>
    public TimeSpan? LastBackupDuration { get; set; }

    /// <summary>
    /// Last backup total size in bytes.
    /// </summary>
    public long? LastBackupSize { get; set; }

    /// <summary>
    /// Last backup type (Full or Incremental).
    /// </summary>
    public string? LastBackupType { get; set; }

    /// <summary>
    /// Whether the device is currently connected.
    /// </summary>
    public bool IsConnected { get; set; }

    /// <summary>
    /// How this instance of the iPhone is currently visible. <see langword="null"/> when the device
    /// is not presently connected.
    /// </summary>
    public DeviceConnectivity? Connectivity { get; set; }

    /// <summary>
    /// iPhone Wi-Fi Sync status — not <see cref="WirelessSyncStatus.Unknown"/> only for a device
    /// seen once over Wi-Fi.
    /// </summary>
    public WirelessSyncStatus WirelessSyncStatus { get; set; }

    /// <summary>
    /// Files transferred in the most recent successful backup cycle — the growth this device's
    /// storage root gained. 0 when no backup has run or the cycle transferred nothing.
    /// </summary>
    public int LastBackupFilesTransferred { get; set; }

    #region Storage footprint

    /// <summary>Backup directory bytes before the latest extraction pass — the high-water baseline.</summary>
    public long RestingFootprintBytes { get; set; }

    /// <summary>Grow-only peak of <c>RestingFootprintBytes</c>; never decreases, used for quota decisions.</summary>
    public long HighWaterMarkBytes { get; set; }

    /// <summary>Transient size of the extraction database; 0 when no extraction has run.</summary>
    public long ExtractionDbSizeBytes { get; set; }

    /// <summary>
    /// Kept as long like the byte figures in this region, so a large message or attachment store
    /// cannot overflow the count.
    /// </summary>
    public long MessageCount { get; set; }
    public long AttachmentCount { get; set; }
    #endregion

    /// <summary>
    /// Whether this device's latest extraction (per the device's saved preferences) ran with the
    /// "reduce storage" switch on. False until a first extraction has run. The No-Previews Export
    /// switch coupled to it is deferred.
    /// </summary>
    public bool WasStorageOptimized { get; set; }

    /// <summary>
    /// Total on-demand-compatible-domain bytes (SMS + WhatsApp) before optimization stubbed them —
    /// the counterfactual, for the audited storage-reduction figure. 0 when the pass stubbed nothing.
    /// </summary>
    public long UnoptimizedSizeBytes { get; set; }

    /// <summary>
    /// On-disk on-demand-compatible-domain bytes after optimization — the audited baseline the
    /// "Unoptimize" confirmation dialog states as the space restoring would take. 0 when nothing was stubbed.
    /// </summary>
    public long ActualSizeBytes { get; set; }

    /// <summary>
    /// Bytes optimization freed per the backup service's mid-backup checkpoint — populated only for
    /// an unextracted backup, since once an extraction has run the extraction's own accounting
    /// supersedes it (and the backup-phase line itself becomes construction activity, not
    /// optimization). Zero once extraction has run.
    /// </summary>
    public long MidBackupBytesSaved { get; set; }

    /// <summary>Files stubbed per the mid-backup checkpoint — see <see cref="MidBackupBytesSaved"/>.</summary>
    public int MidBackupFilesStubbed { get; set; }

    /// <summary>
    /// Bytes the extraction-window trailing sweep stubbed, after the database swap — distinct from
    /// <see cref="MidBackupBytesSaved"/>, which covers exactly what was stubbed before the swap.
    /// </summary>
    public long SweepBytesSaved { get; set; }

    /// <summary>Files the extraction-window trailing sweep stubbed.</summary>
    public int SweepFilesStubbed { get; set; }

    /// <summary>
    /// Per-(domain segment) breakdown of total on-disk vs backup-manifest bytes treated as local vs
    /// bytes stubbed, so the dialog and "Perform on next extraction" checkbox labels can attribute
    /// the figure(s) to exactly where.
    /// </summary>
    public Dictionary<string, DomainSavings> DomainBreakdown { get; set; }

    /// <summary>
    /// Whether a completed backup exists on disk for this device — the extraction-eligibility
    /// signal: extraction reads the completed backup, not the live device. Distinct from
    /// <c>LastBackupDate</c>, which records when a backup last ran but says nothing about its outcome.
    /// </summary>
    public bool BackupExists { get; set; }

    /// <summary>
    /// Returns a copy with only DeviceState replaced, so an instance already handed to another
    /// caller is never changed by a state update.
    /// </summary>
    public DeviceInfo WithDeviceState(DeviceState state)
    {
        // MemberwiseClone is shallow: DomainBreakdown and every other reference member stay shared
        // with the source, so editing the copy's dictionary also changes the original.
        var d = (DeviceInfo)MemberwiseClone();
        d.DeviceState = state;
        return d;
    }
}
