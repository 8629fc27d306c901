/*
 * Stands in for the device service in tests. Builder methods seed in-memory data keyed by device
 * UDID, and the query methods read it back, returning empty lists or null for a UDID that was
 * never seeded. Each method that returns a command result first records its request in a matching
 * Last* property, then calls one shared relay that decides between a fault, a Forbidden refusal
 * and success. Optional gate tasks let a test hold a device-list, trust or log call until the test
 * completes the task, and call counters show how often those fetches ran. Builders return the same
 * instance so seeds chain, and a later seed for a UDID replaces the earlier one.
 */
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Diagnostics;
using WeltaVio.Devices.Contracts.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Deterministic <see cref="IDeviceClient"/> for device-layer tests. Seeded with fixture
/// DTOs, every command relays through one <see cref="CommandsAllowed"/> switch — a
/// <c>false</c> yields the failure result for a refused (Forbidden) mutation.
/// Last request sent to each command is captured so tests can assert the page built the
/// right payload.
/// </summary>
internal sealed class FakeDeviceClient : IDeviceClient
{
    /// <summary>
    /// When false, Relay answers commands with the Forbidden failure result instead of Ok; it has
    /// no effect while CommandFault is set.
    /// </summary>
    internal bool CommandsAllowed { get; set; } = true;

    /// <summary>
    /// When set, every command returns a faulted task carrying this exception, taking precedence
    /// over CommandsAllowed.
    /// </summary>
    internal Exception? CommandFault { get; set; }

    /// <summary>
    /// Each Last* property holds only the most recent request for its command, is overwritten on
    /// every call and stays null until that command is first invoked.
    /// </summary>
    internal StartBackupRequest? LastStartBackup { get; private set; }

    internal CancelBackupRequest? LastCancelBackup { get; private set; }

    internal ExtractMessagesRequest? LastExtract { get; private set; }

    internal TrustDeviceRequest? LastTrust { get; private set; }

    internal UntrustDeviceRequest? LastUntrust { get; private set; }

    internal ForgetDeviceRequest? LastForget { get; private set; }

    internal EnableWifiSyncRequest? LastEnableWifiSync { get; private set; }

    internal RepairConnectionRequest? LastRepair { get; private set; }

    internal FakeDeviceClient WithDevice(DeviceInfo device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Removing any entry with the same Udid first keeps one device per UDID, so re-seeding
        // replaces rather than duplicates; the replacement moves to the end, which changes the
        // order ListDevicesAsync returns.
        _devices.RemoveAll(d => d.Udid == device.Udid);
        _devices.Add(device);
        return this;
    }

    internal FakeDeviceClient WithBackupHistory(string udid, params BackupHistoryDto[] entries)
    {
        // Copies the params array into a new list, replacing any earlier history for this UDID;
        // GetBackupHistoryAsync returns entries in this order.
        _historyByUdid[udid] = entries.ToList();
        return this;
    }

    internal FakeDeviceClient WithDeviceLog(string udid, params DeviceLogEntry[] entries)
    {
        // Same replace-on-reseed rule for the log; GetDeviceLogAsync returns the entries in the
        // order given here.
        _logByUdid[udid] = entries.ToList();
        return this;
    }

    internal FakeDeviceClient WithIntegrityReport(string udid, IntegrityReport report)
    {
        _integrityByUdid[udid] = report;
        return this;
    }

    internal FakeDeviceClient WithExtractionTimings(string udid, ExtractionTimingsDto timings)
    {
        _timingsByUdid[udid] = timings;
        return this;
    }

    /// <summary>
    /// A two-device canned fleet: an idle device with one backup and a busy one
    /// mid-backup, enough for roster/card-shell rendering.
    /// </summary>
    internal static FakeDeviceClient WithSampleDevices()
    {
        // One UTC instant anchors every fixture timestamp: backup, log and audit times are offsets
        // back from it, and it equals the default of Now.
        var connectedAt = new DateTime(2026, 7, 15, 12, 0, 0, DateTimeKind.Utc);
        var idle = new DeviceInfo
        {
            Udid = "FIXTURE-IDLE-0001",
            DeviceName = "Ada's iPhone",
            DeviceModel = "iPhone15,2",
            ProductVersion = "18.5",
            ConnectedAt = connectedAt,
            DeviceState = WeltaVio.Devices.Contracts.Models.DeviceState.Idle,
            IsConnected = true,
            Connectivity = WeltaVio.Devices.Contracts.Transport.DeviceConnectivity.Connected,
            WirelessSyncStatus = WeltaVio.Devices.Contracts.Transport.WirelessSyncStatus.Enabled,
            LastBackupDate = connectedAt.AddHours(-3),
            BackupExists = true,
        };
        // The second device is mid-backup with a progress value, offline connectivity and no
        // backup date, contrasting with the idle device's state, connectivity and wireless-sync
        // values.
        var tablet = new DeviceInfo
        {
            Udid = "FIXTURE-BUSY-0002",
            DeviceName = "Grace's iPad",
            DeviceModel = "iPad13,1",
            ProductVersion = "18.4",
            ConnectedAt = connectedAt,
            DeviceState = WeltaVio.Devices.Contracts.Models.DeviceState.Backup,
            Progress = 42,
            IsConnected = true,
            Connectivity = WeltaVio.Devices.Contracts.Transport.DeviceConnectivity.Offline,
            WirelessSyncStatus = WeltaVio.Devices.Contracts.Transport.WirelessSyncStatus.Wanted,
        };

        // Only the idle device gets history, log and integrity seeds, so queries for the busy
        // device return empty lists or null; neither device has extraction timings.
        return new FakeDeviceClient()
            .WithDevice(idle)
            .WithDevice(tablet)
            .WithBackupHistory(
                idle.Udid,
                new BackupHistoryDto
                {
                    BackupId = "backup-1",
                    Medium = WeltaVio.Devices.Contracts.Transport.DeviceTransport.Usb,
                    StartTime = connectedAt.AddHours(-3),
                    EndTime = connectedAt.AddHours(-3).AddMinutes(8),
                    Success = true,
                    Type = "Full",
                    BackupSizeBytes = 4_200_000_000,
                    FilesBackedUp = 51_234,
                })
            .WithDeviceLog(
                idle.Udid,
                new DeviceLogEntry
                {
                    TimestampUtc = connectedAt.AddMinutes(-2),
                    Level = "INF",
                    Message = "Backup completed",
                    Udid = idle.Udid,
                },
                new DeviceLogEntry
                {
                    TimestampUtc = connectedAt.AddMinutes(-1),
                    Level = "WRN",
                    Message = "Storage optimization deferred",
                    Udid = idle.Udid,
                })
            .WithIntegrityReport(
                idle.Udid,
                new IntegrityReport
                {
                    Chats =
                    [
                        new ChatIntegrity
                        {
                            // Resolved plus unresolved equals the extracted count here: 1,198 + 2
                            // = 1,200.
                            ChatId = "chat-1",
                            DisplayName = "Family",
                            IosSourceCount = 1_200,
                            ExtractedCount = 1_200,
                            ResolvedCount = 1_198,
                            UnresolvedCount = 2,
                            PlaceholderOnlyCount = 0,
                            BundleContentCount = 0,
                            FilteredReactionCount = 40,
                            FilteredReplyCount = 12,
                            IntegrityStatus = IntegrityStatus.Complete,
                            LastAuditedAt = connectedAt.AddMinutes(-5),
                        },
                    ],
                });
    }

    internal int ListDevicesCallCount { get; private set; }

    /// <summary>
    /// While set, ListDevicesAsync awaits this task, honoring the cancellation token, before it
    /// answers, so a test can hold a refresh in flight.
    /// </summary>
    internal Task? ListDevicesGate { get; set; }

    /// <summary>
    /// When set, ListDevicesAsync throws this exception after any gate wait instead of returning
    /// devices.
    /// </summary>
    internal Exception? ListDevicesFault { get; set; }

    public async Task<IReadOnlyList<DeviceInfo>> ListDevicesAsync(CancellationToken cancellationToken = default)
    {
        // Counted before the gate wait, so a call still held by the gate already counts.
        ListDevicesCallCount++;
        if (ListDevicesGate is { } gate)
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        // ToList hands out a new list, so later WithDevice calls do not change a result already
        // returned.
        return ListDevicesFault is { } fault ? throw fault : _devices.ToList();
    }

    /// <summary>
    /// First device whose Udid equals the argument exactly, or null when none matches.
    /// </summary>
    public Task<DeviceInfo?> GetDeviceAsync(string deviceUdid, CancellationToken cancellationToken = default) =>
        Task.FromResult(_devices.FirstOrDefault(d => d.Udid == deviceUdid));

    public Task<DeviceCommandResult> StartBackupAsync(StartBackupRequest request, CancellationToken cancellationToken = default)
    {
        LastStartBackup = request;
        return Relay();
    }

    public Task<DeviceCommandResult> CancelBackupAsync(CancelBackupRequest request, CancellationToken cancellationToken = default)
    {
        LastCancelBackup = request;
        return Relay();
    }

    public Task<DeviceCommandResult> ExtractMessagesAsync(ExtractMessagesRequest request, CancellationToken cancellationToken = default)
    {
        LastExtract = request;
        return Relay();
    }

    /// <summary>
    /// Trust is the only command with a gate, and its request is recorded before the wait, so
    /// LastTrust is visible while the call is held.
    /// </summary>
    internal Task? TrustGate { get; set; }

    public async Task<DeviceCommandResult> TrustDeviceAsync(TrustDeviceRequest request, CancellationToken cancellationToken = default)
    {
        LastTrust = request;
        if (TrustGate is { } gate)
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        // After the gate opens, the outcome still comes from Relay, so a fault or refusal applies
        // to a held trust call too.
        return await Relay().ConfigureAwait(false);
    }

    public Task<DeviceCommandResult> UntrustDeviceAsync(UntrustDeviceRequest request, CancellationToken cancellationToken = default)
    {
        LastUntrust = request;
        return Relay();
    }

    public Task<DeviceCommandResult> ForgetDeviceAsync(ForgetDeviceRequest request, CancellationToken cancellationToken = default)
    {
        LastForget = request;
        return Relay();
    }

    public Task<DeviceCommandResult> EnableWifiSyncAsync(EnableWifiSyncRequest request, CancellationToken cancellationToken = default)
    {
        LastEnableWifiSync = request;
        return Relay();
    }

    public Task<DeviceCommandResult> RepairConnectionAsync(RepairConnectionRequest request, CancellationToken cancellationToken = default)
    {
        LastRepair = request;
        return Relay();
    }

    /// <summary>
    /// An unseeded UDID yields an empty list; Take caps a seeded history, so 30 entries with the
    /// default limit of 20 return the first 20, and a limit of zero or less returns none.
    /// </summary>
    public Task<IReadOnlyList<BackupHistoryDto>> GetBackupHistoryAsync(
        string deviceUdid,
        int limit = 20,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<BackupHistoryDto>>(_historyByUdid.TryGetValue(deviceUdid, out var seeded)
            ? seeded.Take(limit).ToList()
            : []);

    internal int GetDeviceLogCallCount { get; private set; }

    /// <summary>
    /// When set, <see cref="GetDeviceLogAsync"/> waits on this task first — lets a test
    /// hold the log fetch mid-flight.
    /// </summary>
    internal Task? GetDeviceLogGate { get; set; }

    public async Task<IReadOnlyList<DeviceLogEntry>> GetDeviceLogAsync(
        string deviceUdid,
        int maxLines = 500,
        CancellationToken cancellationToken = default)
    {
        // Counted before the gate wait, as in ListDevicesAsync.
        GetDeviceLogCallCount++;
        if (GetDeviceLogGate is { } gate)
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        // Truncates the same way with maxLines: 600 seeded lines and the default 500 return the
        // first 500.
        return _logByUdid.TryGetValue(deviceUdid, out var seeded)
            ? seeded.Take(maxLines).ToList()
            : [];
    }

    public Task<IntegrityReport?> GetIntegrityReportAsync(string deviceUdid, CancellationToken cancellationToken = default) =>
        Task.FromResult(_integrityByUdid.TryGetValue(deviceUdid, out var report) ? report : null);

    internal Exception? ExtractionTimingsFault { get; set; }

    /// <summary>
    /// A set fault wins and yields a faulted task; otherwise an unseeded UDID yields null.
    /// </summary>
    public Task<ExtractionTimingsDto?> GetExtractionTimingsAsync(string deviceUdid, CancellationToken cancellationToken = default) =>
        ExtractionTimingsFault is { } fault
            ? Task.FromException<ExtractionTimingsDto?>(fault)
            : Task.FromResult(_timingsByUdid.TryGetValue(deviceUdid, out var timings) ? timings : null);

    /// <summary>
    /// Fake "now" for tests that exercise relative/elapsed time. Defaults to the
    /// connectedAt instant of <see cref="WithSampleDevices"/>.
    /// </summary>
    internal DateTime Now { get; set; } = new DateTime(2026, 7, 15, 12, 0, 0, DateTimeKind.Utc);

    private readonly List<DeviceInfo> _devices = [];
    /// <summary>
    /// Every lookup uses ordinal comparison, so UDIDs match case-sensitively and exactly.
    /// </summary>
    private readonly Dictionary<string, List<BackupHistoryDto>> _historyByUdid = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<DeviceLogEntry>> _logByUdid = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IntegrityReport> _integrityByUdid = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ExtractionTimingsDto> _timingsByUdid = new(StringComparer.Ordinal);

    /// <summary>
    /// The fault is returned inside a faulted task rather than thrown, so callers see it only when
    /// they await; without a fault, CommandsAllowed picks Ok or the Forbidden failure.
    /// </summary>
    private Task<DeviceCommandResult> Relay() =>
        CommandFault is { } fault
            ? Task.FromException<DeviceCommandResult>(fault)
            : Task.FromResult(CommandsAllowed
                ? DeviceCommandResult.Ok
                : DeviceCommandResult.Fail("HTTP request failed: Forbidden"));

    internal Exception? DiagnosticsHarvestFault { get; set; }

    internal GetDiagnosticsHarvestRequest? LastDiagnosticsHarvest { get; private set; }

    internal GetDiagnosticsHarvestResponse? DiagnosticsHarvest { get; set; }

    public Task<GetDiagnosticsHarvestResponse> GetDiagnosticsHarvestAsync(
        GetDiagnosticsHarvestRequest request,
        CancellationToken cancellationToken = default)
    {
        LastDiagnosticsHarvest = request;
        // The request is recorded before the fault check, so LastDiagnosticsHarvest is set even
        // when the call fails.
        return DiagnosticsHarvestFault is { } fault
            ? Task.FromException<GetDiagnosticsHarvestResponse>(fault)
            : Task.FromResult(DiagnosticsHarvest!);
    }
}
