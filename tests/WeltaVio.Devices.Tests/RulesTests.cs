/*
 * Checks the rules that decide readiness, Wi-Fi reach and the merged device snapshot, plus the
 * error answers of the device jobs. Readiness, reach and snapshot tests use a fixed clock and an
 * in-memory record store, so stored times and outcomes compare exactly. The WifiReachPhase is
 * built over real MdnsResolver and WifiReachabilityProber instances, so it actually probes the
 * stored address. The job tests build their services through StandIn and run against absent,
 * unpaired, locked and file-holding device folders.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using WeltaVio.Core.Interfaces.Devices;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Transport;
using WeltaVio.Devices.HostInterop.DeviceState;
using WeltaVio.Devices.HostInterop.DeviceState.Probing;

namespace WeltaVio.Devices.Tests;

public class ReadinessRulesTests
{
    /// <summary>
    /// Rows in order: a USB cable is Ready whatever the reach and trust; Wi-Fi that is not
    /// reachable is NotReachable even when trusted; reachable but untrusted is PendingPair;
    /// reachable and trusted is Attemptable.
    /// </summary>
    [Theory]
    [InlineData(DeviceTransport.Usb, false, TrustState.Unknown, BackupReadiness.Ready)]
    [InlineData(DeviceTransport.WiFi, false, TrustState.Trusted, BackupReadiness.NotReachable)]
    [InlineData(DeviceTransport.WiFi, true, TrustState.Untrusted, BackupReadiness.PendingPair)]
    [InlineData(DeviceTransport.WiFi, true, TrustState.Trusted, BackupReadiness.Attemptable)]
    public void Evaluate_FollowsCableThenReachThenTrust(DeviceTransport transport, bool reachable, TrustState trust, BackupReadiness expected) =>
        Assert.Equal(expected, BackupReadinessEvaluator.Evaluate([transport], reachable, trust));

    [Fact]
    public void Track_KeepsTheSinceTimeUntilTheReadinessChanges()
    {
        var now = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var evaluator = new BackupReadinessEvaluator(() => now);

        // Track is keyed by the UDID "u" and stamps SinceUtc from the injected clock.
        var first = evaluator.Track("u", [DeviceTransport.Usb], false, TrustState.Unknown);
        now = now.AddMinutes(1);
        // One minute later, reach and trust have changed but USB still gives Ready, so the
        // since-time stays at the first call's.
        var same = evaluator.Track("u", [DeviceTransport.Usb], true, TrustState.Trusted);
        // Wi-Fi without reach becomes NotReachable, so SinceUtc moves to the current clock value,
        // one minute after the first call.
        var changed = evaluator.Track("u", [DeviceTransport.WiFi], false, TrustState.Trusted);

        Assert.Equal(first.SinceUtc, same.SinceUtc);
        Assert.Equal(now, changed.SinceUtc);
    }
}

public class ReachabilityRulesTests
{
    /// <summary>
    /// A fixed clock for every phase and builder here, so no result depends on the moment the test
    /// runs.
    /// </summary>
    private static readonly DateTime Now = new(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    private sealed class Store : IDeviceRecordStore
    {
        /// <summary>
        /// Case-insensitive keys, so a UDID's letter case does not change which record it names.
        /// </summary>
        public readonly Dictionary<string, DeviceRecord> Records = new(StringComparer.OrdinalIgnoreCase);
        public event EventHandler? RecordsChanged;
        public DeviceRecord? TryGet(string udid) => Records.GetValueOrDefault(udid);
        public IReadOnlyList<DeviceRecord> GetAll() => Records.Values.ToArray();
        /// <summary>
        /// Upsert raises RecordsChanged and UpsertSilent does not. SetTrust uses the dictionary
        /// indexer, so it requires an existing record.
        /// </summary>
        public void Upsert(DeviceRecord record) { Records[record.Udid] = record; RecordsChanged?.Invoke(this, EventArgs.Empty); }
        public void UpsertSilent(DeviceRecord record) => Records[record.Udid] = record;
        public void SetTrust(string udid, TrustState trust) => Records[udid] = Records[udid] with { Trust = trust };
        public bool Remove(string udid) => Records.Remove(udid);
        public int Clear() { var n = Records.Count; Records.Clear(); return n; }
    }

    private sealed class NoPairRecords : IPairRecordAuthority
    {
        /// <summary>
        /// Nothing is paired, so no outcome can rest on a pair record.
        /// </summary>
        public IReadOnlyList<PairedDevice> GetPairedDevices() => [];
        public bool IsPaired(string udid) => false;
    }

    /// <summary>
    /// The probing pieces are real, so a round really tries the stored address.
    /// </summary>
    private static WifiReachPhase Phase(Store store, BackupActivitySignal activity) => new(
        store,
        new MdnsResolver(NullLogger<MdnsResolver>.Instance, new ProcessJobObject(NullLogger<ProcessJobObject>.Instance)),
        new WifiReachabilityProber(), new NoPairRecords(), activity, () => Now, NullLogger.Instance);

    private static DeviceSnapshotBuilder Builder(Store store, BackupActivitySignal activity) =>
        new(store, new NoPairRecords(), new BackupReadinessEvaluator(() => Now), activity, () => Now);

    [Fact]
    public async Task ReachRound_HoldsADeviceWhoseBackupRunsWithoutProbingIt()
    {
        var store = new Store();
        store.Upsert(new DeviceRecord { Udid = "u", LastIp = "127.0.0.1" });
        var activity = new BackupActivitySignal();
        // Marks a backup as running for "u" before the round starts.
        activity.NotifyBackupStarted("u");

        var outcome = (await Phase(store, activity).RunAsync(["u"], CancellationToken.None))["u"];

        // Being held by its backup is reported in place of a probe result, and no reach time is
        // written to the record.
        Assert.True(outcome.HeldByBackup);
        Assert.Null(store.TryGet("u")!.LastWifiReachableUtc);
    }

    [Fact]
    public async Task ReachRound_WithNoListenerAtTheLastAddress_IsNotReachableAndKeepsTheAddress()
    {
        var store = new Store();
        store.Upsert(new DeviceRecord { Udid = "u", LastIp = "127.0.0.1" });

        // "unknown" has no record, so it has no address to probe.
        var outcome = (await Phase(store, new BackupActivitySignal()).RunAsync(["u", "unknown"], CancellationToken.None));

        // The fields are address, reachable, the device's own trust answer and held-by-backup. The
        // stored address is kept even though nothing answered at it.
        Assert.Equal(new WifiReachOutcome("127.0.0.1", false, null, false), outcome["u"]);
        Assert.Equal(new WifiReachOutcome(null, false, null, false), outcome["unknown"]);
    }

    [Fact]
    public void Snapshot_OfAWifiDeviceHeldByItsBackup_IsReachableAndAttemptable()
    {
        var store = new Store();
        store.Upsert(new DeviceRecord { Udid = "u", Trust = TrustState.Trusted });
        // A watcher view that reports "u" on Wi-Fi only.
        var wifi = new DeviceWatcher.DeviceView("u", [DeviceTransport.WiFi], 1, null);

        var snapshot = Builder(store, new BackupActivitySignal()).BuildAll([wifi],
            new Dictionary<string, WifiReachOutcome> { ["u"] = new("10.0.0.2", false, null, HeldByBackup: true) })["u"];

        // An outcome held by backup counts as reachable now. With the record's Trusted state this
        // matches the Attemptable row of the readiness table.
        Assert.True(snapshot.IsReachableNow);
        Assert.Equal(DeviceConnectivity.WifiHeld, snapshot.Connectivity);
        Assert.Equal(BackupReadiness.Attemptable, snapshot.Readiness.Readiness);
    }

    [Fact]
    public void Snapshot_TakesTheDevicesOwnTrustAnswerOverTheRecord()
    {
        var store = new Store();
        store.Upsert(new DeviceRecord { Udid = "u", Trust = TrustState.Trusted });
        var wifi = new DeviceWatcher.DeviceView("u", [DeviceTransport.WiFi], 1, null);

        var snapshot = Builder(store, new BackupActivitySignal()).BuildAll([wifi],
            new Dictionary<string, WifiReachOutcome> { ["u"] = new("10.0.0.2", true, false, false) })["u"];

        // The device answered false on trust, which overrides the stored Trusted record and gives
        // PendingPair. The address comes from the reach outcome.
        Assert.Equal(TrustState.Untrusted, snapshot.Trust);
        Assert.Equal(BackupReadiness.PendingPair, snapshot.Readiness.Readiness);
        Assert.Equal("10.0.0.2", snapshot.Ip);
    }
}

/// <summary>What the device jobs answer when the device is absent, unpaired or holds nothing.</summary>
public class DeviceJobErrorPathTests
{
    /// <summary>
    /// Shaped like a real UDID, but no StandIn folder exists for it.
    /// </summary>
    private const string Absent = "00008110-0000000000000000";

    [Fact]
    public async Task TrustOperations_OnAnAbsentDevice()
    {
        await using var services = StandIn.Services();
        var trust = services.GetRequiredService<IDeviceTrustOperations>();

        var trusted = await trust.TrustAsync(Absent, CancellationToken.None);
        var untrusted = await trust.UntrustAsync(Absent, CancellationToken.None);
        var forgotten = await trust.ForgetAsync(Absent, CancellationToken.None);

        Assert.Equal(TrustOutcome.Error, trusted.Outcome);
        // Trusting needs the device on USB, so an absent device gets Error with that fixed
        // message.
        Assert.Equal(DeviceTrustOperations.TrustRequiresUsbMessage, trusted.Message);
        Assert.Equal(UntrustOutcome.NotConnected, untrusted.Outcome);
        // Forget purges locally whatever the device says, and tells that the unpair is unconfirmed.
        Assert.Equal(ForgetOutcome.Success, forgotten.Outcome);
        Assert.Contains("could not be confirmed", forgotten.Message);
    }

    [Fact]
    public async Task Untrust_OfADeviceThatNoLongerKnowsTheHost_CountsAsDone()
    {
        var udid = StandIn.NewDevice(paired: false);
        await using var services = StandIn.Services();

        var result = await services.GetRequiredService<IDeviceTrustOperations>().UntrustAsync(udid, CancellationToken.None);

        // A device that is no longer paired already matches the wanted state, so Untrust reports
        // Success.
        Assert.Equal(UntrustOutcome.Success, result.Outcome);
    }

    [Fact]
    public async Task UntrustAndForget_CancelledBeforeTheUnpair_AreNotConfirmed()
    {
        var udid = StandIn.NewDevice(paired: true);
        await using var services = StandIn.Services();
        var trust = services.GetRequiredService<IDeviceTrustOperations>();
        // Trusted with a live token, so the pair holds before the cancelled calls run.
        await trust.TrustAsync(udid, CancellationToken.None);

        // Both tokens are already cancelled. Untrust reports NotConnected and Forget says the
        // unpair is unconfirmed.
        var untrusted = await trust.UntrustAsync(udid, new CancellationToken(canceled: true));
        var forgotten = await trust.ForgetAsync(udid, new CancellationToken(canceled: true));

        Assert.Equal(UntrustOutcome.NotConnected, untrusted.Outcome);
        Assert.Contains("could not be confirmed", forgotten.Message);
        // The device file still reads Paired, so neither cancelled call reached the device.
        Assert.True((bool)StandIn.Description(udid)["Paired"]!);
    }

    [Fact]
    public async Task BackupProbe_Outcomes()
    {
        // Outcomes follow the device shape: unpaired with a file is Faulted, paired and empty is
        // UnexpectedResult, and a passcode with no files is ReachedPasscodePrompt.
        var unpaired = StandIn.NewDevice(paired: false, passcode: true, ("HomeDomain/a", "a"));
        var empty = StandIn.NewDevice(paired: true);
        var locked = StandIn.NewDevice(paired: true, passcode: true);
        var sending = StandIn.NewDevice(paired: true, passcode: true, ("HomeDomain/Library/SMS/sms.db", "sms"));
        await using var services = StandIn.Services();
        var probe = services.GetRequiredService<IBackupProbe>();

        // Defaults to USB, so only the second assertion below goes over Wi-Fi.
        Task<BackupProbeResult> Run(string udid, BackupProbeTransport transport = BackupProbeTransport.Usb) =>
            probe.RunBackupToThresholdAsync(udid, transport, CancellationToken.None);

        Assert.Equal(BackupProbeOutcome.ConnectionFailed, (await Run(Absent)).Outcome);
        // Even a paired device fails to connect when probed over Wi-Fi here.
        Assert.Equal(BackupProbeOutcome.ConnectionFailed, (await Run(empty, BackupProbeTransport.Wifi)).Outcome);
        Assert.Equal(BackupProbeOutcome.Faulted, (await Run(unpaired)).Outcome);
        Assert.Equal(BackupProbeOutcome.UnexpectedResult, (await Run(empty)).Outcome);
        Assert.Equal(BackupProbeOutcome.ReachedPasscodePrompt, (await Run(locked)).Outcome);
        // The probe stops at the first transferred file.
        Assert.Equal(BackupProbeOutcome.RealTransferStarted, (await Run(sending)).Outcome);
    }
}
