using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Enums;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
using WeltaVio.TestSupport;

namespace WeltaVio.Service.Tests.Devices;

/// <summary>
/// The device jobs through the real host, with iPhones each test describes to the device stand-in
/// (holding the fixture backup's files), watched on /hubs/events: list, back up and read the
/// messages, cancel, trust/untrust/forget, Wi-Fi sync, repair, history and diagnostics, the
/// automatic backup on connect, then the refusals and the error paths a backup rests on. The
/// automatic backup is switched off in the service's settings except where a test turns it on.
/// </summary>
[Collection(ServiceHostCollection.Name)]
public sealed class DeviceJobTests(ServiceHostFactory host) : IAsyncLifetime
{
    /// <summary>
    /// Created once for the class; each device gets a subfolder named by its udid.
    /// </summary>
    private static readonly string StandInRoot = Directory.CreateTempSubdirectory("weltavio-standin-").FullName;

    /// <summary>
    /// The six states a successful backup passes through first, in order, as strings to match the
    /// hub's newState values.
    /// </summary>
    private static readonly string[] BackupStates = new[]
    {
        DeviceState.BackupInitializing, DeviceState.BackupWaitingForPasscode, DeviceState.BackupPreparing,
        DeviceState.BackupInProgress, DeviceState.BackupFinalizing, DeviceState.BackupComplete,
    }.Select(s => s.ToString()).ToArray();

    private static readonly string Idle = DeviceState.Idle.ToString();
    private static readonly string Complete = DeviceState.BackupComplete.ToString();

    /// <summary>
    /// Hub handlers add to this list from other threads, so every read and write takes its lock.
    /// </summary>
    private readonly List<(string Method, JsonElement Event, DateTime At)> _events = new();
    private readonly List<string> _udids = new();
    private HttpClient _client = null!;
    private HubConnection _hub = null!;
    private IConfigurationManager _settings = null!;
    /// <summary>
    /// The setting as found, so DisposeAsync can put it back.
    /// </summary>
    private (bool Enabled, TimeSpan Delay) _savedAutoBackup;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("WeltaVio_STANDIN_DEVICES", StandInRoot);
        _client = host.CreateClient(ServiceHostFactory.TestToken);
        _settings = host.Services.GetRequiredService<IConfigurationManager>();
        var config = await _settings.GetConfigurationAsync();
        _savedAutoBackup = (config.EnableAutoBackup, config.AutoBackupDelay);
        // Attaching a device must not start a backup on its own, except where the auto-backup test
        // turns it on.
        await SetAutoBackupAsync(false, config.AutoBackupDelay);

        _hub = new HubConnectionBuilder()
            .WithUrl(new Uri(host.Server.BaseAddress, "hubs/events"), options =>
            {
                // Long polling with the test server's handler lets the hub client reach the
                // in-memory server; the test token authenticates it.
                options.Transports = HttpTransportType.LongPolling;
                options.HttpMessageHandlerFactory = _ => host.Server.CreateHandler();
                options.AccessTokenProvider = () => Task.FromResult<string?>(ServiceHostFactory.TestToken);
            })
            .Build();
        foreach (var method in new[] { "DeviceConnected", "DeviceStateChanged", "StateChange", "BackupProgress", "Error" })
        {
            _hub.On<JsonElement>(method, e =>
            {
                // Keeps the arrival time for the auto-backup delay check.
                lock (_events) _events.Add((method, e, DateTime.UtcNow));
            });
        }
        await _hub.StartAsync();
    }

    public async Task DisposeAsync()
    {
        foreach (var udid in _udids)
            Directory.Delete(Path.Combine(StandInRoot, udid), recursive: true);
        await SetAutoBackupAsync(_savedAutoBackup.Enabled, _savedAutoBackup.Delay);
        await _hub.DisposeAsync();
        _client.Dispose();
    }

    [Fact]
    public async Task ListDevices_ShowsTheAttachedDevice_OnTheHubAndInAppleHealth_RegisteredToTheCaller()
    {
        var udid = await AttachAsync(paired: false);

        // The device is picked out by udid because other tests' devices may also be listed.
        var (status, body) = await PostAsync("/api/devices", new { });
        Assert.Equal(HttpStatusCode.OK, status);
        var device = body.GetProperty("devices").EnumerateArray().Single(d => d.GetProperty("udid").GetString() == udid);
        Assert.True(device.GetProperty("isConnected").GetBoolean());
        Assert.Equal(BackupFixture.DeviceName, device.GetProperty("deviceName").GetString());
        Assert.Equal((int)DeviceState.Idle, device.GetProperty("deviceState").GetInt32());
        Assert.False(device.GetProperty("backupExists").GetBoolean());

        // Health reports the device layer available and at least one device counted across the
        // trust states.
        using var health = JsonDocument.Parse(await _client.GetStringAsync("/api/health/apple"));
        Assert.Equal((int)UsbmuxdHealthState.Available, health.RootElement.GetProperty("state").GetInt32());
        Assert.True(health.RootElement.GetProperty("trustCounts").EnumerateObject().Sum(c => c.Value.GetInt32()) >= 1);
        // The attached device is registered to the current OS user, the caller of these requests.
        Assert.True(host.Services.GetRequiredService<IDeviceRegistry>().IsDeviceOwnedBy(udid, Environment.UserName));

        // A rebuild of the roster that leaves this device as it was announces nothing for it.
        await Task.Delay(500);
        var announced = Events("DeviceStateChanged", udid).Count;
        var records = host.Services.GetRequiredService<IDeviceRecordStore>();
        records.Upsert(new DeviceRecord { Udid = "00008110-00000000000000AA" });
        records.Remove("00008110-00000000000000AA");
        await Task.Delay(500);
        Assert.Equal(announced, Events("DeviceStateChanged", udid).Count);
    }

    [Fact]
    public async Task Backup_WalksTheBackupStates_WritesTheBackup_ThenExtracts_AndItsMessagesCanBeRead()
    {
        var udid = await AttachAsync(passcode: true);

        // The passcode device must still walk the six backup states in order, then reach
        // extraction.
        var states = await BackupAsync(udid);

        Assert.Equal(BackupStates, states.Take(BackupStates.Length));
        Assert.Contains(DeviceState.ExtractingContacts.ToString(), states);
        Assert.Contains(Events("BackupProgress", udid), e => e.GetProperty("percentComplete").GetDouble() > 0);
        var backup = host.Services.GetRequiredService<IDevicePathResolver>().GetBackupPath(udid);
        Assert.True(File.Exists(Path.Combine(backup, "Manifest.db")));

        // The X-Device-Udid header reads this device's freshly extracted messages.
        var (status, found) = await PostAsync("/api/messages/search", new { Query = "lunch" }, udid);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Hi Alice, lunch tomorrow?", found.GetProperty("results").EnumerateArray().Single().GetProperty("content").GetString());

        // A manual extraction afterwards writes its own report, from its own start.
        var extractStart = DateTime.UtcNow;
        await Extraction.ExtractedServiceFixture.ExtractAsync(host, _client, udid);
        var (_, report) = await PostAsync("/api/extraction-report", new { }, udid);
        var started = report.GetProperty("report").GetProperty("startedAt").GetDateTime();
        var contacts = Events("StateChange", udid).Last(e => e.GetProperty("newState").GetString() == DeviceState.ExtractingContacts.ToString());
        Assert.InRange(started, extractStart, contacts.GetProperty("stateEntryTime").GetDateTime());
    }

    [Fact]
    public async Task Cancel_EndsTheBackupCleanly_AndTheNextBackupRunsAndHeadsTheHistory()
    {
        // TransferDelayMs slows the transfer so the cancel lands while BackupInProgress is active.
        var udid = await AttachAsync(settings: ("TransferDelayMs", 300));
        var (status, _) = await PostAsync("/api/backup/start", new { DeviceUdid = udid, FullBackup = true });
        Assert.Equal(HttpStatusCode.OK, status);
        await WaitUntilAsync(() => States(udid).Contains(DeviceState.BackupInProgress.ToString()));

        (status, _) = await PostAsync("/api/backup/cancel", new { DeviceUdid = udid });

        Assert.Equal(HttpStatusCode.OK, status);
        // After the cancel the device returns to Idle through Cancelled and never reaches
        // BackupComplete.
        await WaitUntilAsync(() => States(udid)[^1] == Idle);
        Assert.Contains(DeviceState.Cancelled.ToString(), States(udid));
        Assert.DoesNotContain(Complete, States(udid));

        // With the delay removed, the next backup completes and heads the history, which is newest
        // first: success, then the cancelled attempt.
        SetDescription(udid, d => d.Remove("TransferDelayMs"));
        await BackupAsync(udid);
        var history = await HistoryAsync(udid);
        Assert.Equal(new[] { true, false }, history.Select(e => e.GetProperty("success").GetBoolean()));
        Assert.StartsWith("Backup cancelled", history[1].GetProperty("errorMessage").GetString());
        var (_, timings) = await PostAsync("/api/devices/extraction-timings", new { Udid = udid });
        Assert.Equal(BackupFixture.Messages.Length, timings.GetProperty("timings").GetProperty("messageCount").GetInt32());
    }

    [Fact]
    public async Task TrustUntrustForget_PairAndUnpairTheDevice_AndTheRosterFollows()
    {
        // Starts unpaired, so trusting must change the Paired flag in device.json and the trust
        // the state view reports.
        var udid = await AttachAsync(paired: false);
        var view = host.Services.GetRequiredService<IDeviceStateView>();

        var (status, trusted) = await PostAsync("/api/trust-device", new { DeviceUdid = udid });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal((int)TrustOutcome.Trusted, trusted.GetProperty("outcome").GetInt32());
        Assert.True((bool)Description(udid)["Paired"]!);
        Assert.Equal(TrustState.Trusted, view.TryGetDevice(udid)!.Trust);

        (status, _) = await PostAsync("/api/untrust-device", new { DeviceUdid = udid });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False((bool)Description(udid)["Paired"]!);
        Assert.NotEqual(TrustState.Trusted, view.TryGetDevice(udid)!.Trust);

        // Forgetting a trusted device reports forgotten and leaves it unpaired.
        await PostAsync("/api/trust-device", new { DeviceUdid = udid });
        var (_, forgot) = await PostAsync("/api/forget-device", new { DeviceUdid = udid });
        Assert.True(forgot.GetProperty("forgotten").GetBoolean());
        Assert.False((bool)Description(udid)["Paired"]!);
    }

    [Fact]
    public async Task EnableWifiSync_TurnsOnTheDevicesWifiConnections()
    {
        var udid = await AttachAsync();

        var (status, body) = await PostAsync("/api/enable-wifi-sync", new { DeviceUdid = udid });

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal((int)WirelessSyncResult.Enabled, body.GetProperty("result").GetInt32());
        // Enabling Wi-Fi sync sets EnableWifiConnections in the device's wireless lockdown domain.
        Assert.True((bool)Description(udid)["Lockdown"]!["com.apple.mobile.wireless_lockdown"]!["EnableWifiConnections"]!);
    }

    [Fact]
    public async Task RepairConnection_WithoutWindowsServiceControl_RunsToNothingRepaired()
    {
        // Needs no device: the repair succeeds with nothing to fix and asks for no reboot.
        var (status, body) = await PostAsync("/api/repair-connection", new { });

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("success").GetBoolean());
        Assert.False(body.GetProperty("requiresReboot").GetBoolean());
    }

    [Fact]
    public async Task HistoryTimingsHarvestAndDeviceLog_ReportOnTheBackupJustMade()
    {
        var udid = await AttachAsync();
        await BackupAsync(udid);

        // One backup gives one history entry whose file count and byte total equal the fixture
        // files.
        var entry = (await HistoryAsync(udid)).Single();
        Assert.True(entry.GetProperty("success").GetBoolean());
        Assert.Equal(BackupFixture.Files().Count, entry.GetProperty("filesBackedUp").GetInt32());
        Assert.Equal(BackupFixture.Files().Sum(f => (long)f.Content.Length), entry.GetProperty("backupSizeBytes").GetInt64());

        // Timings count every fixture message, the three chats and at least one phase.
        var (_, timings) = await PostAsync("/api/devices/extraction-timings", new { Udid = udid });
        var t = timings.GetProperty("timings");
        Assert.Equal(BackupFixture.Messages.Length, t.GetProperty("messageCount").GetInt32());
        Assert.Equal(3, t.GetProperty("chatCount").GetInt32());
        Assert.NotEmpty(t.GetProperty("phaseTimings").EnumerateArray());

        // The harvest text carries the message count as "msgs N".
        var (_, harvest) = await PostAsync("/api/devices/diagnostics-harvest", new { Udid = udid });
        Assert.True(harvest.GetProperty("success").GetBoolean());
        Assert.Contains($"msgs {BackupFixture.Messages.Length}", harvest.GetProperty("content").GetString());

        // The device log holds only this device's lines, including the history entry written by
        // the backup.
        var (status, log) = await PostAsync("/api/diagnostics/device-log", new { Udid = udid, MaxLines = 2000 });
        Assert.Equal(HttpStatusCode.OK, status);
        var lines = log.GetProperty("entries").EnumerateArray().ToArray();
        Assert.All(lines, l => Assert.Equal(udid, l.GetProperty("udid").GetString()));
        Assert.Contains(lines, l => l.GetProperty("message").GetString()!.Contains("History entry added"));
    }

    [Fact]
    public async Task AutoBackup_StartsOnConnect_OnceTheConfiguredDelayHasPassed()
    {
        // The device is written without waiting for the hub, since the test waits for the
        // automatic backup to complete.
        await SetAutoBackupAsync(true, TimeSpan.FromSeconds(2));
        var udid = NewDevice();

        await WaitUntilAsync(() => States(udid).Count > 0 && States(udid)[^1] == Idle && States(udid).Contains(Complete));

        var connected = EventsWithTime("DeviceConnected", udid).First().At;
        var started = EventsWithTime("StateChange", udid).First(e => e.Event.GetProperty("newState").GetString() == BackupStates[0]).At;
        // Both times are hub arrival times; the start must come at least 1.9 s after the connect,
        // a little under the 2 s delay to allow for timing jitter, and within 10 s.
        Assert.InRange(started - connected, TimeSpan.FromSeconds(1.9), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task StartBackup_IsRefusedForAnUnknownDevice_WhileBusy_AndForADeviceOwnedByAnother()
    {
        // An unknown udid is refused with 404 and NOT_FOUND.
        var (status, body) = await PostAsync("/api/backup/start", new { DeviceUdid = "00008110-00FFFFFFFFFFFFFF", FullBackup = true });
        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.Equal("NOT_FOUND", body.GetProperty("errorCode").GetString());

        // The slowed transfer keeps the first backup running, so a second start gets 409.
        var udid = await AttachAsync(settings: ("TransferDelayMs", 300));
        await PostAsync("/api/backup/start", new { DeviceUdid = udid, FullBackup = true });
        await WaitUntilAsync(() => States(udid).Contains(DeviceState.BackupInProgress.ToString()));
        (status, body) = await PostAsync("/api/backup/start", new { DeviceUdid = udid, FullBackup = true });
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("BACKUP_ALREADY_IN_PROGRESS", body.GetProperty("errorCode").GetString());

        // Once the device is registered to another user, a start gets 403.
        await host.Services.GetRequiredService<IDeviceRegistry>().RegisterDeviceAsync(Device.FromUdid(udid), "another-user");
        (status, body) = await PostAsync("/api/backup/start", new { DeviceUdid = udid, FullBackup = true });
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Equal("ACCESS_DENIED", body.GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task PasscodeDeclined_EndsTheBackupCancelled_WithItsCode()
    {
        var udid = await AttachAsync(passcode: true, settings: ("DeclinePasscode", true));

        var (status, body) = await PostAsync("/api/backup/start", new { DeviceUdid = udid, FullBackup = true });

        Assert.Equal(HttpStatusCode.OK, status);
        // The start may return success false with PasscodeDeclined or succeed first; both are
        // accepted, and the states decide.
        if (!body.GetProperty("success").GetBoolean())
            Assert.Equal((int)WeltaVio.Core.IPC.Events.BackupErrorCode.PasscodeDeclined, body.GetProperty("backupErrorCode").GetInt32());
        await WaitUntilAsync(() => States(udid)[^1] == Idle);
        // A declined passcode ends after exactly two backup states, then Cancelled and Idle.
        Assert.Equal(BackupStates.Take(2).Append(DeviceState.Cancelled.ToString()).Append(Idle), States(udid));
        Assert.Contains("enter the passcode", (await HistoryAsync(udid)).Single().GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task DiskFull_AfterAnEarlierBackup_EndsInErrorAndIsRecordedAsAFailedAttempt()
    {
        var udid = await AttachAsync();
        await BackupAsync(udid);
        SetDescription(udid, d => d["DiskFullAfterFiles"] = 1);
        // Only states after this count belong to the failing attempt.
        var before = States(udid).Count;

        await PostAsync("/api/backup/start", new { DeviceUdid = udid, FullBackup = false });

        // The attempt ends in Error without reaching Complete, and its error message mentions the
        // backup drive.
        await WaitUntilAsync(() => Events("Error", udid).Count > 0);
        Assert.Equal(DeviceState.Error.ToString(), States(udid)[^1]);
        Assert.DoesNotContain(Complete, States(udid).Skip(before));
        var error = Events("Error", udid).Single().GetProperty("message").GetString();
        Assert.Contains("backup drive", error);
        // Both attempts are in history; the newest is the failure and carries the same message.
        var history = await HistoryAsync(udid);
        Assert.Equal(2, history.Length);
        var latest = history[0];
        Assert.False(latest.GetProperty("success").GetBoolean());
        Assert.Equal(error, latest.GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task ADisconnectMidBackup_IsResumedOnTheDevicesReturn_AndTheBackupCompletes()
    {
        var udid = await AttachAsync(settings: ("DropAfterFiles", 2));

        var states = await BackupAsync(udid, timeoutSeconds: 60);

        // The setting is gone from the description after the run, and the state walk still
        // completes without Error.
        Assert.Null(Description(udid)["DropAfterFiles"]);
        Assert.Equal(BackupStates, states.Take(BackupStates.Length));
        Assert.DoesNotContain(DeviceState.Error.ToString(), states);
        Assert.All(await HistoryAsync(udid), e => Assert.True(e.GetProperty("success").GetBoolean()));
        // The resume keeps the files received before the drop: each file arrives once.
        var (_, log) = await PostAsync("/api/diagnostics/device-log", new { Udid = udid, MaxLines = 2000 });
        // The resume keeps files received before the drop, so the classify line appears once per
        // fixture file.
        Assert.Equal(BackupFixture.Files().Count, log.GetProperty("entries").EnumerateArray()
            .Count(l => l.GetProperty("message").GetString()!.Contains("[DIAG-CLASSIFY]")));
    }

    // ---- helpers ----

    private string NewDevice(bool paired = true, bool passcode = false, params (string Key, JsonNode Value)[] settings)
    {
        // Each device gets a new udid: the fixed prefix plus 16 uppercase hex digits from a GUID.
        var udid = "00008110-" + Guid.NewGuid().ToString("N")[..16].ToUpperInvariant();
        var description = new JsonObject
        {
            ["Paired"] = paired,
            ["PasscodeRequired"] = passcode,
            ["Lockdown"] = new JsonObject
            {
                ["DeviceName"] = BackupFixture.DeviceName, ["ProductType"] = "iPhone14,2", ["ProductVersion"] = "17.5",
                ["SerialNumber"] = "C39TEST", ["com.apple.mobile.wireless_lockdown"] = new JsonObject { ["EnableWifiConnections"] = false },
            },
        };
        // Extra settings overwrite or add top-level keys of the description.
        foreach (var (key, value) in settings)
            description[key] = value;
        // The udid is recorded so DisposeAsync deletes its folder.
        _udids.Add(udid);
        BackupFixture.WriteStandInDevice(StandInRoot, udid, description);
        return udid;
    }

    /// <summary>A new device, once the service has registered it and announced it on the hub.</summary>
    private async Task<string> AttachAsync(bool paired = true, bool passcode = false, params (string Key, JsonNode Value)[] settings)
    {
        var udid = NewDevice(paired, passcode, settings);
        await WaitUntilAsync(() => Events("DeviceConnected", udid).Count > 0);
        return udid;
    }

    /// <summary>Starts a backup and waits for it to come back to Idle; returns the states it went through.</summary>
    private async Task<List<string>> BackupAsync(string udid, int timeoutSeconds = 30)
    {
        // Skipping the states seen before this start keeps an earlier backup's Complete from
        // ending the wait.
        var before = States(udid).Count;
        // Every backup through this helper is a full backup.
        var (status, body) = await PostAsync("/api/backup/start", new { DeviceUdid = udid, FullBackup = true });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("success").GetBoolean());
        await WaitUntilAsync(() => States(udid).Skip(before).Contains(Complete) && States(udid)[^1] == Idle, timeoutSeconds);
        return States(udid).Skip(before).ToList();
    }

    private async Task<JsonElement[]> HistoryAsync(string udid)
    {
        var (_, body) = await PostAsync("/api/devices/backup-history", new { Udid = udid, Limit = 10 });
        return body.GetProperty("entries").EnumerateArray().ToArray();
    }

    private async Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(string path, object body, string? deviceUdid = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
        if (deviceUdid is not null)
            request.Headers.Add("X-Device-Udid", deviceUdid);
        using var response = await _client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body yields a default JsonElement. Clone keeps the element usable after the
        // parsed document is collected.
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>
    /// This device's state names in arrival order.
    /// </summary>
    private List<string> States(string udid) =>
        EventsWithTime("StateChange", udid).Select(e => e.Event.GetProperty("newState").GetString()!).ToList();

    private List<JsonElement> Events(string method, string udid) => EventsWithTime(method, udid).Select(e => e.Event).ToList();

    private List<(JsonElement Event, DateTime At)> EventsWithTime(string method, string udid)
    {
        // Filters under the lock and copies, so callers get a snapshot while events keep arriving.
        lock (_events)
            return _events.Where(e => e.Method == method && e.Event.GetProperty("deviceUdid").GetString() == udid)
                .Select(e => (e.Event, e.At)).ToList();
    }

    /// <summary>
    /// Polls every 50 ms and fails the test with an assertion once the deadline passes.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition, int timeoutSeconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the service");
            await Task.Delay(50);
        }
    }

    private static JsonObject Description(string udid) =>
        (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(StandInRoot, udid, "device.json")))!;

    private static void SetDescription(string udid, Action<JsonObject> change)
    {
        var description = Description(udid);
        change(description);
        var path = Path.Combine(StandInRoot, udid, "device.json");
        // Writes a temp file and moves it over the original, so the device.json file is never seen
        // half-written.
        File.WriteAllText(path + ".tmp", description.ToJsonString());
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>
    /// Reads the whole configuration, changes the two auto-backup fields and writes it back,
    /// leaving other settings as they were.
    /// </summary>
    private async Task SetAutoBackupAsync(bool enabled, TimeSpan delay)
    {
        var config = await _settings.GetConfigurationAsync();
        config.EnableAutoBackup = enabled;
        config.AutoBackupDelay = delay;
        await _settings.UpdateConfigurationAsync(config);
    }
}
