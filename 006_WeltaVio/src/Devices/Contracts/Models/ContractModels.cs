using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json;
using WeltaVio.Devices.Contracts.Transport;

namespace WeltaVio.Devices.Contracts.Models
{
    /// <summary>
    /// Mutable per-device status for the screen; progress fields change as a sync runs, so readers
    /// see the latest values in place.
    /// </summary>
    public class DeviceStatus
    {
        public required Device Device { get; set; }
        public DeviceState State { get; set; }
        /// <summary>
        /// Expected range 0.0 to 100.0; nothing here clamps it.
        /// </summary>
        public double ProgressPercentage { get; set; } // 0.0 - 100.0
        public string? CurrentFile { get; set; }
        public long BytesProcessed { get; set; }
        public long TotalBytes { get; set; }
        /// <summary>
        /// Null when no state change has been recorded yet.
        /// </summary>
        public DateTime? StateEntryTime { get; set; }
        public TimeSpan? EstimatedTimeRemaining { get; set; }
        public string? ErrorMessage { get; set; }
    }

    // --- DomainSavings ---

    public record DomainSavings(long UnoptimizedBytes, long ActualBytes, int FilesDeleted)
    {
        /// <summary>
        /// Can be negative when ActualBytes exceeds UnoptimizedBytes; e.g. 1000 unoptimized and 600
        /// actual gives 400 saved.
        /// </summary>
        public long BytesSaved => UnoptimizedBytes - ActualBytes;
    }

    /// <summary>
    /// Persisted device record keyed by Udid; init-only, so updates produce a new record through a
    /// with-expression.
    /// </summary>
    public sealed record DeviceRecord
    {
        public required string Udid { get; init; }
        public string? BonjourName { get; init; }
        public string? LastIp { get; init; }

        public TrustState Trust { get; init; }

        public string? DeviceName { get; init; }
        public string? DeviceModel { get; init; }
        public string? ProductVersion { get; init; }

        /// <summary>
        /// All timestamps in this record are UTC, and null means the event has not been seen.
        /// </summary>
        public DateTime? WifiSyncEnabledAtUtc { get; init; }

        public DateTime? LastResolvedUtc { get; init; }
        
        public DateTime? LastVerifiedUtc { get; init; }

        public DateTime? LastPresentUtc { get; init; }

        public DateTime? LastWifiReachableUtc { get; init; }

        /// <summary>
        /// Null while Wi-Fi trust is not considered stale.
        /// </summary>
        public DateTime? WifiTrustStaleSinceUtc { get; init; }

        /// <summary>
        /// Counts version-exchange attempts ended by FIN; read together with the unsupported
        /// timestamp below.
        /// </summary>
        public int WifiVersionExchangeFinCount { get; init; }

        public DateTime? WifiVersionExchangeUnsupportedSinceUtc { get; init; }

        public bool WifiVersionExchangeCapable { get; init; }

        public WifiBackupTransport WifiBackupTransport { get; init; }
    }

    /// <summary>
    /// Transport-neutral device view for UI binding — one entry per device, carrying
    /// ALL the device's available transports so callers never handle backends differently.
    /// </summary>
    public sealed record DeviceStateSnapshot
    {
        /// <summary>Stable hardware identity — the merge key across transports.</summary>
        public required string Udid { get; init; }

        /// <summary>
        /// User-applied alias, or null when the device has no alias.
        /// </summary>
        public string? Alias { get; init; }

        /// <summary>The transference-preferred Wi-Fi mDNS name, or null when not USB-connected this session.</summary>
        public string? BonjourName { get; init; }

        /// <summary>Hardware-reported device name. Null until the first <c>lockdown get DeviceName</c>.</summary>
        public string? DeviceName { get; init; }

        /// <summary>
        /// Hardware model identifier from <c>lockdown get ProductType</c>
        /// (e.g. "iPhone15,2"). Null until the first successful USB listing exposes it or
        /// a previously persisted device record is hydrated.
        /// </summary>
        public string? DeviceModel { get; init; }

        /// <summary>
        /// Device iOS version from <c>lockdown get ProductVersion</c> (e.g. "17.5.1"). Null
        /// until the first successful USB listing exposes it or a previously persisted device
        /// record is hydrated.
        /// </summary>
        public string? ProductVersion { get; init; }

        /// <summary>All transports the device is currently reachable on. Never empty for an emitted snapshot.</summary>
        public required IReadOnlyCollection<DeviceTransport> Transports { get; init; }

        /// <summary>
        /// Flat fields from here on sit beside Transports, so a view can bind without walking the
        /// collection.
        /// </summary>
        public DeviceConnectivity Connectivity { get; init; }

        public string? Ip { get; init; }
        public bool IsReachableNow { get; init; }
        public bool IsWifiPresenceHeld { get; init; }
        public DateTime? LastPresentUtc { get; init; }
        public TrustState Trust { get; init; }

        public required BackupReadinessVerdict Readiness { get; init; }

        /// <summary>
        /// True when the device is reachable but Wi-Fi backup cannot be used.
        /// </summary>
        public bool WifiBackupUnsupported { get; init; }
    }
}
