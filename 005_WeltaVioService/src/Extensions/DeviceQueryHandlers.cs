/*
 * Answers the service's device-roster and per-device diagnostic queries, with each handler body
 * run through HandlerInvoker.RunAsync together with the logger, the handler name and, for most
 * handlers, a udid validation result. GetDevices merges live detected devices with registered,
 * disconnected devices that have a backup. It enriches each one with its current state, its last
 * successful backup and whether a backup is on disk, times each probe, and then filters and orders
 * the roster. Three per-device handlers resolve the caller, authorize the device and raise any
 * authorization error as a PreBuiltResultException carrying the prebuilt result.
 * DeviceRosterDemoFilter decides which devices demo-only mode lets through, and
 * DeviceRosterProbeTimings sums Stopwatch ticks for the perf log lines.
 */
using System.Diagnostics;
using System.Text.Json;
using WeltaVio.Devices.Contracts.IPC.Messages.Requests;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Models.Dtos;
using WeltaVio.Devices.Contracts.Presentation;
using WeltaVio.Service.Components;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using WeltaVio.Service.Extensions;

namespace WeltaVio.Service.IPC.Handlers;

/// <summary>
/// Query handlers for device status and backup history.
/// </summary>
internal static class DeviceQueryHandlers
{
    /// <summary>
    /// Handles GetDevices query - returns all connected and registered devices.
    /// </summary>
    public static Task<IResult> GetDevices(
        GetDevicesRequest request,
        IDeviceDetector deviceDetector,
        IDeviceStateManager deviceStateManager,
        IBackupHistoryManager historyManager,
        IDeviceRegistry deviceRegistry,
        IBackupPresenceProbe backupPresenceProbe,
        IDeviceRecordStore recordStore,
        HttpContext ctx,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // This RunAsync call passes no validation result; the whole roster build runs inside the
        // body.
        return HandlerInvoker.RunAsync<GetDevicesResponse>(logger, nameof(GetDevices), async () =>
        {
            // The resolved context supplies the user SID that scopes the registry lookup below.
            var clientContext = HandlerHelpers.ResolveClientContextOrUnauthorizedFrom(ctx);

            // Time the USB roundtrip (usbMs) and the
            // per-device enrichment (enrichMs) separately.
            var usbTimer = Stopwatch.StartNew();
            // The USB timer covers detection plus the demo filtering and set building that follow,
            // so usbMs includes that work too.
            var connectedDevices = await deviceDetector.GetConnectedDevicesAsync(cancellationToken);

            // Only devices visible in the current demo mode take part.
            var connectedDevicesList = connectedDevices
                .Where(d => DeviceRosterDemoFilter.IsVisibleInDemoOnly(d.Udid))
                .ToList();
            // The visible connected udids are used in the registered-device loop to skip devices
            // already added as connected, so a plugged-in device appears once.
            var connectedUdids = new HashSet<string>(connectedDevicesList.Select(d => d.Udid));
            usbTimer.Stop();

            // The registry lookup is timed on its own and reported as rosterMs in the second log
            // line, not folded into usbMs or enrichMs.
            var registryTimer = Stopwatch.StartNew();
            var registeredDevices = deviceRegistry.GetDevicesBySid(clientContext.UserSid);
            registryTimer.Stop();

            // Disconnected devices get their identity and last-seen time
            // from the persisted device records.
            var resolver = new DisconnectedDeviceIdentityResolver(recordStore);

            // Connected devices are appended first and disconnected ones after; the final order is
            // set by DeviceRosterOrdering, not by this insertion order.
            var devices = new List<DeviceInfo>();
            // The enrichment timer spans both loops, including record-store lookups and identity
            // resolution, so enrichMs is at least the sum of the three probe times.
            var enrichTimer = Stopwatch.StartNew();

            // Per-device probe timing for status, history and presence.
            var probes = new DeviceRosterProbeTimings();

            // Add connected devices with real-time status AND lastSeen
            // from their persisted record, falling back to "now".
            foreach (var device in connectedDevicesList)
            {
                // A connected device without a persisted record, or whose record has no
                // LastPresentUtc, is reported as last seen at the current UTC time.
                var record = recordStore.TryGet(device.Udid);
                var lastSeen = record?.LastPresentUtc ?? DateTime.UtcNow;
                devices.Add(EnrichDeviceInfo(device, isConnected: true, lastSeenUtc: lastSeen));
            }

            // Add registered devices that are NOT connected and have
            // been backed up at least once.
            foreach (var reg in registeredDevices)
            {
                // All three conditions must hold: a registered device that is connected is skipped
                // to avoid a duplicate, one never backed up is left out, and in demo-only mode
                // only the demo device passes.
                if (!connectedUdids.Contains(reg.DeviceUdid) &&
                    reg.LastBackupTime.HasValue &&
                    DeviceRosterDemoFilter.IsVisibleInDemoOnly(reg.DeviceUdid))
                {
                    // The resolver builds a stub Device from the registry entry and persisted
                    // record; its last-seen time is nullable and passed through unchanged.
                    var (stub, lastSeen) = resolver.Resolve(reg);
                    devices.Add(EnrichDeviceInfo(stub, isConnected: false, lastSeenUtc: lastSeen));
                }
            }
            enrichTimer.Stop();

            // The registered count is the full registry result, not the number added, so total can
            // be smaller than connected plus registered: one connected device plus three
            // registered, one of them that same device and one never backed up, gives total 2.
            logger.LogInformation(
                "[PERF-2716] GetDevices handler: connected={Connected} registered={Registered} total={Total} usbMs={UsbMs} enrichMs={EnrichMs}",
                connectedDevicesList.Count, registeredDevices.Count, devices.Count,
                usbTimer.ElapsedMilliseconds, enrichTimer.ElapsedMilliseconds);
            // probes.Devices counts status probes, which equals the number of enriched devices;
            // the probe times are fractional milliseconds summed over all devices.
            logger.LogInformation(
                "[PERF-3073] GetDevices probes: devices={Devices} rosterMs={RosterMs} statusMs={StatusMs} historyMs={HistoryMs} presenceMs={PresenceMs} dominant={Dominant}",
                probes.Devices, registryTimer.Elapsed.TotalMilliseconds, probes.StatusMs, probes.HistoryMs, probes.PresenceMs, probes.Dominant);

            // Roster order is decided by the presentation layer.
            return new GetDevicesResponse
            {
                Success = true,
                Devices = DeviceRosterOrdering
                    .ForPresentation(DeviceRosterDemoFilter.Servable(devices))
            };

            // The local function captures the injected services and the shared probes tally, so
            // every roster entry, connected or not, goes through the same three timed probes.
            DeviceInfo EnrichDeviceInfo(Device device, bool isConnected, DateTime? lastSeenUtc)
            {
                // Each of the three probes is timed separately.
                var statusTimer = Stopwatch.GetTimestamp();
                // The status task is waited on synchronously, so each device's status probe
                // completes and is timed before the history probe starts.
                var status = deviceStateManager.GetDeviceStatus(device).GetAwaiter().GetResult();
                // AddStatus also increments the tally's device count, so this call must happen
                // exactly once per enriched device.
                probes.AddStatus(statusTimer);

                // Elapsed time in the current state stays zero when the status has no entry time.
                System.TimeSpan elapsed = TimeSpan.Zero;
                if (status.StateEntryTime.HasValue)
                {
                    // For example, a state entered 90 seconds ago yields an ElapsedTime of 1
                    // minute 30 seconds.
                    elapsed = DateTime.UtcNow - status.StateEntryTime.Value;
                }

                var historyTimer = Stopwatch.GetTimestamp();
                // When no successful backup exists this is null, and every LastBackup field below
                // falls back to null, 0 or false.
                var lastBackup = historyManager.GetMostRecentSuccessful(device);
                probes.AddHistory(historyTimer);

                var presenceTimer = Stopwatch.GetTimestamp();
                // Presence is checked by udid only, separately from history, so BackupExists can
                // be true even when no successful history entry was found.
                var backupExists = backupPresenceProbe.BackupExists(device.Udid);
                probes.AddPresence(presenceTimer);

                // DomainBreakdown is copied into a new dictionary rather than handing out the
                // history entry's own instance.
                var info = new DeviceInfo
                {
                    Udid = device.Udid,
                    DeviceName = device.DeviceName,
                    DeviceModel = device.DeviceModel,
                    ProductVersion = device.ProductVersion,
                    ConnectedAt = device.ConnectedAt,
                    // Persisted last-seen time; may be null for a
                    // disconnected device without one.
                    LastSeenUtc = lastSeenUtc,
                    DeviceState = status.State,
                    Progress = status.ProgressPercentage,
                    CurrentFile = status.CurrentFile,
                    ElapsedTime = elapsed,
                    LastBackupDate = lastBackup?.EndTime,
                    LastBackupDuration = lastBackup?.Duration,
                    LastBackupSize = lastBackup?.BackupSizeBytes,
                    LastBackupType = lastBackup?.Type.ToString(),
                    LastBackupFilesTransferred = lastBackup?.FilesBackedUp ?? 0,
                    // 0 means no footprint recorded yet.
                    RestingFootprintBytes = lastBackup?.RestingFootprintBytes ?? 0L,
                    HighWaterMarkBytes = lastBackup?.HighWaterMarkBytes ?? 0L,
                    // Post-extraction attribution columns cached on the
                    // history row; 0 when not recorded.
                    ExtractionDbSizeBytes = lastBackup?.ExtractionDbSizeBytes ?? 0L,
                    MessageCount = lastBackup?.MessageCount ?? 0L,
                    AttachmentCount = lastBackup?.AttachmentCount ?? 0L,
                    WasStorageOptimized = lastBackup?.WasStorageOptimized ?? false,
                    UnoptimizedSizeBytes = lastBackup?.UnoptimizedSizeBytes ?? 0L,
                    ActualSizeBytes = lastBackup?.ActualSizeBytes ?? 0L,
                    MidBackupBytesSaved = lastBackup?.MidBackupBytesSaved ?? 0L,
                    MidBackupFilesStubbed = lastBackup?.MidBackupFilesStubbed ?? 0,
                    SweepBytesSaved = lastBackup?.SweepBytesSaved ?? 0L,
                    SweepFilesStubbed = lastBackup?.SweepFilesStubbed ?? 0,
                    DomainBreakdown = lastBackup?.DomainBreakdown != null
                        ? lastBackup.DomainBreakdown.ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
                        : null,
                    BackupExists = backupExists,
                    IsConnected = isConnected,
                    Connectivity = device.Connectivity,
                    WirelessSyncStatus = device.WirelessSyncStatus
                };
                return info;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Handles GetBackupHistory query - returns the backup history of one device.
    /// </summary>
    public static Task<IResult> GetBackupHistory(
        GetBackupHistoryRequest request,
        IDeviceDetector deviceDetector,
        IDeviceRegistry deviceRegistry,
        IBackupHistoryManager historyManager,
        HttpContext ctx,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // The udid is validated before the body runs, and the result is handed to RunAsync
        // alongside the body.
        var validationError = HandlerHelpers.ValidateDeviceUdid(request.Udid);
        return HandlerInvoker.RunAsync<GetBackupHistoryResponse>(logger, nameof(GetBackupHistory), validationError, async () =>
        {
            var clientContext = HandlerHelpers.ResolveClientContextOrUnauthorizedFrom(ctx);
            // The lookup yields either the device or a prebuilt error result, checked against the
            // caller's SID and username.
            var (device, error) = await HandlerHelpers.LookupAndAuthorizeDeviceAsync(
                request.Udid, deviceDetector, deviceRegistry, clientContext.UserSid, clientContext.Username, cancellationToken);
            if (error != null)
            {
                // The prebuilt error travels out of the body as an exception, since the body's
                // return type only allows a GetBackupHistoryResponse.
                throw new PreBuiltResultException(error);
            }

            // History is read for the resolved device; the optional Limit is applied by
            // BackupHistoryProjection when converting to DTOs.
            var history = historyManager.GetHistory(device);
            return new GetBackupHistoryResponse
            {
                Success = true,
                Entries = BackupHistoryProjection.ToDtos(history, request.Limit)
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Handles GetExtractionTimings query - returns the recorded extraction timings of one device.
    /// </summary>
    public static Task<IResult> GetExtractionTimings(
        GetExtractionTimingsRequest request,
        IDeviceDetector deviceDetector,
        IDeviceRegistry deviceRegistry,
        IBackupStateTimingsRepository timingsRepository,
        HttpContext ctx,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        var validationError = HandlerHelpers.ValidateDeviceUdid(request.Udid);
        return HandlerInvoker.RunAsync<GetExtractionTimingsResponse>(logger, nameof(GetExtractionTimings), validationError, async () =>
        {
            var clientContext = HandlerHelpers.ResolveClientContextOrUnauthorizedFrom(ctx);
            // The resolved device is discarded here; the lookup is needed only for authorization,
            // and timings are fetched by the request udid.
            var (_, error) = await HandlerHelpers.LookupAndAuthorizeDeviceAsync(
                request.Udid, deviceDetector, deviceRegistry, clientContext.UserSid, clientContext.Username, cancellationToken);
            if (error != null)
            {
                throw new PreBuiltResultException(error);
            }

            // Timings come straight from the repository and are returned as they are, with no
            // empty check, unlike GetDiagnosticsHarvest.
            return new GetExtractionTimingsResponse
            {
                Success = true,
                Timings = await timingsRepository.GetExtractionTimingsAsync(request.Udid, cancellationToken)
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Handles GetDiagnosticsHarvest query - composes a diagnostics report
    /// from the recorded extraction timings and the last successful backup.
    /// </summary>
    public static Task<IResult> GetDiagnosticsHarvest(
        GetDiagnosticsHarvestRequest request,
        IDeviceDetector deviceDetector,
        IDeviceRegistry deviceRegistry,
        IBackupStateTimingsRepository timingsRepository,
        IBackupHistoryRepository historyRepository,
        DiagnosticsHarvestComposer composer,
        HttpContext ctx,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        var validationError = HandlerHelpers.ValidateDeviceUdid(request.Udid);
        return HandlerInvoker.RunAsync<GetDiagnosticsHarvestResponse>(logger, nameof(GetDiagnosticsHarvest), validationError, async () =>
        {
            var clientContext = HandlerHelpers.ResolveClientContextOrUnauthorizedFrom(ctx);
            var (_, error) = await HandlerHelpers.LookupAndAuthorizeDeviceAsync(
                request.Udid, deviceDetector, deviceRegistry, clientContext.UserSid, clientContext.Username, cancellationToken);
            if (error != null)
            {
                throw new PreBuiltResultException(error);
            }

            // Timings are fetched by udid after authorization; they feed both the summary and the
            // composer.
            var timings = await timingsRepository.GetExtractionTimingsAsync(request.Udid, cancellationToken);
            // Only phase and sub-phase rows decide emptiness; backup phase rows alone do not
            // count. A missing or empty record returns Success false with a message instead of
            // throwing.
            if (timings == null || (timings.PhaseTimings.Count == 0 && timings.SubPhaseTimings.Count == 0))
            {
                return new GetDiagnosticsHarvestResponse
                {
                    Success = false,
                    ErrorMessage = "No extraction timings were recorded for this device, so there is nothing to report. Run an extraction on the selected device first."
                };
            }

            // The summary mixes caller-supplied facts such as versions, storage shape, database
            // size and run seconds with the counts and phase rows recorded for the device.
            var summary = new ExtractionDiagnosticsInput
            {
                AppVersion = request.AppVersion,
                ServiceVersion = request.ServiceVersion,
                StorageRootShape = request.StorageRootShape,
                DatabaseSizeBytes = request.DatabaseSizeBytes,
                TotalRunSeconds = request.TotalRunSeconds,
                MessageCount = timings.MessageCount,
                ChatCount = timings.ChatCount,
                AttachmentCount = timings.AttachmentCount,
                PhaseTimings = Rows(timings.PhaseTimings),
                SubPhaseTimings = Rows(timings.SubPhaseTimings),
                BackupPhaseTimings = Rows(timings.BackupPhaseTimings)
            };

            // The most recent successful backup may be null, in which case RunFacts passes null to
            // the composer.
            var lastBackup = await historyRepository.GetMostRecentSuccessfulAsync(request.Udid, cancellationToken);
            // The composer returns the report's file name and content, which are sent back
            // unchanged.
            var (fileName, content) = await composer.ComposeAsync(
                request.Udid, summary, timings, RunFacts(lastBackup, request.Udid), cancellationToken);

            return new GetDiagnosticsHarvestResponse
            {
                Success = true,
                FileName = fileName,
                Content = content
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Maps a history entry to run facts, returning null when there is no entry; IsFullBackup is
    /// read from the backup's status plist at the entry's BackupPath for this udid.
    /// </summary>
    private static BackupRunFacts? RunFacts(BackupHistoryEntry? entry, string udid)
    {
        if (entry == null)
        {
            return null;
        }

        return new BackupRunFacts
        {
            StartedUtc = entry.StartTime,
            EndedUtc = entry.EndTime,
            BytesReceived = entry.BytesReceived,
            FilesReceived = entry.FilesBackedUp,
            WireBytesReceived = entry.WireBytesReceived,
            WireBytesWritten = entry.WireBytesWritten,
            WireFilesReceived = entry.WireFilesReceived,
            IsFullBackup = BackupStatusPlist.ReadIsFullBackup(entry.BackupPath, udid)
        };
    }

    /// <summary>
    /// Converts timing DTOs to phase timings in their original order; a null list becomes an empty
    /// one, so the summary never holds null row lists.
    /// </summary>
    private static IReadOnlyList<ExtractionPhaseTiming> Rows(IReadOnlyList<ExtractionPhaseTimingDto>? rows) =>
        rows is null
            ? []
            : [.. rows.Select(r => new ExtractionPhaseTiming(r.PhaseName, r.DurationSeconds))];

    /// <summary>
    /// Handles GetExtractionReport query - returns the newest saved extraction
    /// report of the current device, or none when no report exists.
    /// </summary>
    public static Task<IResult> GetExtractionReport(
        GetExtractionReportRequest request,
        IDevicePathResolver devicePathResolver,
        IDeviceContextAccessor deviceContext,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // No validation result is passed, because the udid comes from the current device context
        // rather than from the request, and no per-user authorization lookup is made.
        return HandlerInvoker.RunAsync<GetExtractionReportResponse>(logger, nameof(GetExtractionReport), null, async () =>
        {
            var udid = deviceContext.Current.Device.Udid;
            var reportsPath = devicePathResolver.GetReportsPath(udid);
            // A missing reports directory is not an error; it returns success with no report, the
            // same as an empty directory.
            if (!Directory.Exists(reportsPath))
            {
                return new GetExtractionReportResponse { Success = true, Report = null };
            }

            // Only top-level files matching extraction-*.json are considered; subdirectories are
            // not searched.
            var reportFiles = Directory.GetFiles(reportsPath, "extraction-*.json", SearchOption.TopDirectoryOnly);
            if (reportFiles.Length == 0)
            {
                return new GetExtractionReportResponse { Success = true, Report = null };
            }

            // The newest file is chosen by last-write time; when times are equal, the stable LINQ
            // ordering keeps the directory-listing order.
            var latest = reportFiles
                .Select(f => new FileInfo(f))
                .OrderByDescending(fi => fi.LastWriteTimeUtc)
                .First();

            var json = await File.ReadAllTextAsync(latest.FullName, cancellationToken);
            // Property names are matched case-insensitively, so camelCase or PascalCase report
            // files both deserialize.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var report = JsonSerializer.Deserialize<MessageExtractionReport>(json, options);
            // A file whose JSON is the literal null deserializes to null and is reported as a
            // failure; malformed JSON throws from Deserialize itself.
            if (report == null)
            {
                throw new InvalidOperationException("Failed to deserialize extraction report: result was null");
            }

            return new GetExtractionReportResponse { Success = true, Report = report };
        }, cancellationToken);
    }
}

/// <summary>
/// Demo-mode gating of the device roster (see DemoOnlyDevices).
/// </summary>
internal static class DeviceRosterDemoFilter
{
    /// <summary>
    /// True unless the device is the demo device.
    /// </summary>
    public static bool IsServable(string udid) => !DemoDevice.Is(udid);

    /// <summary>
    /// Keeps only the servable devices of a roster list.
    /// </summary>
    /// <param name="devices">The candidate list; never mutated.</param>
    /// <returns>A new list of the servable devices.</returns>
    public static List<global::WeltaVio.Devices.Contracts.Models.Dtos.DeviceInfo> Servable(
        List<global::WeltaVio.Devices.Contracts.Models.Dtos.DeviceInfo> devices) =>
        devices.Where(d => IsServable(d.Udid)).ToList();

    /// <summary>
    /// True when a device may be visible in the roster: any device when
    /// demo-only mode is off, otherwise only the demo device.
    /// </summary>
    public static bool IsVisibleInDemoOnly(string udid) =>
        !DemoOnlyDevices.IsEnabled() || DemoDevice.Is(udid);
}

/// <summary>
/// Tally of where GetDevices' per-device enrichment spends its time,
/// in Stopwatch timestamp ticks.
/// </summary>
internal sealed class DeviceRosterProbeTimings
{
    /// <summary>
    /// Each field holds raw Stopwatch timestamp ticks summed across all devices of one GetDevices
    /// call, converted to milliseconds only when read.
    /// </summary>
    private long _statusTicks;
    private long _historyTicks;
    /// <summary>
    /// In Dominant, history wins any tie with the others, and status wins a tie with presence:
    /// status 7, history 5, presence 7 gives status, while history 5, status 5, presence 3 gives
    /// history.
    /// </summary>
    private long _presenceTicks;

    /// <summary>
    /// Only AddStatus increments Devices; when it is zero, Dominant reports none whatever the tick
    /// sums hold.
    /// </summary>
    public int Devices { get; private set; }
    public double StatusMs => ToMs(_statusTicks);
    public double HistoryMs => ToMs(_historyTicks);
    public double PresenceMs => ToMs(_presenceTicks);

    /// <summary>
    /// The argument must be a value from Stopwatch.GetTimestamp taken just before the probe; the
    /// difference from now is added to the status sum.
    /// </summary>
    public void AddStatus(long startedTimestamp)
    {
        _statusTicks += Stopwatch.GetTimestamp() - startedTimestamp;
        Devices++;
    }

    /// <summary>
    /// Adds the history leg's ticks without touching the device count.
    /// </summary>
    public void AddHistory(long startedTimestamp) =>
        _historyTicks += Stopwatch.GetTimestamp() - startedTimestamp;

    /// <summary>
    /// Adds the presence leg's ticks without touching the device count.
    /// </summary>
    public void AddPresence(long startedTimestamp) =>
        _presenceTicks += Stopwatch.GetTimestamp() - startedTimestamp;

    /// <summary>
    /// Leg with the largest summed cost; ties go to history, then status.
    /// </summary>
    public string Dominant =>
        Devices == 0 ? "none"
        : _historyTicks >= _statusTicks && _historyTicks >= _presenceTicks ? "history"
        : _statusTicks < _presenceTicks ? "presence"
        : "status";

    /// <summary>
    /// GetElapsedTime from 0 to the summed ticks converts by Stopwatch.Frequency; at a frequency of
    /// 10,000,000, 25,000,000 ticks give 2500 ms.
    /// </summary>
    private static double ToMs(long ticks) =>
        Stopwatch.GetElapsedTime(0, ticks).TotalMilliseconds;
}
