/*
 * Tests a device-status source that polls a read API, and a loopback HTTP transport for that API,
 * using hand-made fakes in place of the service. The first test feeds four devices through
 * TestTransport and flips its Fault between calls. It moves ManualClock forward to check how
 * Current switches between connected and disconnected, and how a manual selection survives. The
 * second test queues canned HTTP replies in ScriptedHandler. It then compares the method, path and
 * bearer token of each recorded request against the expected session-renewal order.
 */
using System.Net;
using System.Text;
using WeltaVio.App.Shell.TitleBar;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Shell.Tests;

public class DeviceStatusTests
{
    [Fact]
    public async Task Polling_projects_the_devices_adopts_a_selection_and_degrades_when_the_service_stops_answering()
    {
        // The four devices map in input order to the four expected chip statuses: A, disconnected
        // with Error, gives Error; B, backing up, gives Syncing; C, idle with a backup date, gives
        // ConnectedSynced; D, needing restore, gives Idle.
        var transport = new TestTransport
        {
            Devices =
            [
                new DeviceInfo { Udid = "A", DeviceName = "Old iPad", DeviceModel = "iPad Air 2", IsConnected = false, DeviceState = DeviceState.Error },
                new DeviceInfo { Udid = "B", DeviceName = "Phone", DeviceModel = "iPhone 15 Plus", IsConnected = true, DeviceState = DeviceState.Backup_InProgress },
                new DeviceInfo { Udid = "C", DeviceName = "Spare", IsConnected = true, DeviceState = DeviceState.Idle, LastBackupDate = DateTime.UtcNow },
                new DeviceInfo { Udid = "D", DeviceName = "New", IsConnected = true, DeviceState = DeviceState.RestoreRequired },
            ],
        };
        var clock = new ManualClock();
        // The test calls PollOnceAsync, DegradeIfStale and TickAsync directly, so elapsed time
        // comes only from ManualClock.
        using var source = new ServicePollingDeviceStatusSource(transport, TimeSpan.FromSeconds(5), clock);
        var resolved = new List<string>();
        // The first poll must pick B by itself and raise SelectionResolved with it once; the final
        // assertion checks that no later poll raises it again.
        source.SelectionResolved += resolved.Add;

        await source.PollOnceAsync();

        Assert.Equal(("Phone", "B", ShellConnectionStatus.Connected), (source.Current.DeviceName, source.Current.DeviceUdid, source.Current.Connection));
        Assert.Equal(["B"], resolved);
        Assert.Equal(
            [ShellChipStatus.Error, ShellChipStatus.Syncing, ShellChipStatus.ConnectedSynced, ShellChipStatus.Idle],
            source.Current.Devices.Select(chip => chip.Status));
        // "iPad Air 2" shortens to "iPad Air" and "iPhone 15 Plus" to "iPhone 15+", while C and D,
        // which set no DeviceModel, both show "iPhone".
        Assert.Equal(["iPad Air", "iPhone 15+", "iPhone", "iPhone"], source.Current.Devices.Select(chip => chip.ModelShort));

        // A manual selection must change Current at once, with no poll in between.
        source.SelectDevice("C");
        Assert.Equal("Spare", source.Current.DeviceName);

        // Sixteen seconds past the last successful poll must be enough for DegradeIfStale to mark
        // the connection Disconnected.
        clock.Advance(TimeSpan.FromSeconds(16));
        transport.Fault = new HttpRequestException("service stopped");
        source.DegradeIfStale();
        Assert.Equal(ShellConnectionStatus.Disconnected, source.Current.Connection);

        transport.Fault = null;
        // After recovery the manual choice of C is kept rather than replaced by an automatic one.
        await source.PollOnceAsync();
        Assert.Equal(("Spare", ShellConnectionStatus.Connected), (source.Current.DeviceName, source.Current.Connection));
        // TickAsync runs while the fault is clear; the poll after it fails and must reset Current
        // to the shared ShellDeviceStatus.Disconnected value, not just flip Connection.
        await source.TickAsync();
        transport.Fault = new HttpRequestException("service stopped");
        await source.PollOnceAsync();
        Assert.Equal(ShellDeviceStatus.Disconnected, source.Current);
        Assert.Equal(["B"], resolved);
    }

    [Fact]
    public async Task The_loopback_transport_renews_its_session_once_on_401_and_targets_only_127_0_0_1()
    {
        // Replies are used in order: a session token, a 401 on the device call, a renewed token,
        // the device list, then a status body whose success is false.
        var handler = new ScriptedHandler(
            (HttpStatusCode.OK, "{\"token\":\"first\"}"),
            (HttpStatusCode.Unauthorized, ""),
            (HttpStatusCode.OK, "{\"token\":\"second\"}"),
            (HttpStatusCode.OK, "{\"success\":true,\"devices\":[{\"udid\":\"X\",\"deviceName\":\"Phone\"}]}"),
            (HttpStatusCode.OK, "{\"success\":false,\"errorCode\":\"E\",\"errorMessage\":\"no\"}"));
        using var transport = new LoopbackReadApiTransport("http://127.0.0.1:20004/", new HttpClient(handler));

        var devices = await transport.GetDevicesAsync(CancellationToken.None);
        // A success-false body must surface as InvalidOperationException, and the call reuses the
        // second token without asking for a new session.
        await Assert.ThrowsAsync<InvalidOperationException>(() => transport.GetServiceIdentityAsync(CancellationToken.None));

        Assert.Equal("X", Assert.Single(devices).Udid);
        // Session requests carry no Authorization header, which leaves a trailing space after the
        // path; the single 401 causes exactly one renewal and one retry with the new bearer.
        Assert.Equal(
            ["POST /api/session ", "POST /api/devices Bearer first", "POST /api/session ", "POST /api/devices Bearer second", "POST /api/status Bearer second"],
            handler.Requests);
        Assert.Throws<ArgumentException>(() => new LoopbackReadApiTransport("http://localhost:20004"));
    }

    /// <summary>
    /// Returns Devices while Fault is null and a faulted task otherwise, so each poll can be made
    /// to succeed or fail by setting Fault between calls.
    /// </summary>
    private sealed class TestTransport : IShellReadApiTransport
    {
        public string Origin => "http://127.0.0.1:1";

        internal IReadOnlyList<DeviceInfo> Devices { get; init; } = [];

        internal Exception? Fault { get; set; }

        public Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(CancellationToken cancellationToken)
            => Fault is null ? Task.FromResult(Devices) : Task.FromException<IReadOnlyList<DeviceInfo>>(Fault);

        public Task<ShellServiceIdentity> GetServiceIdentityAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    /// <summary>
    /// Time moves only through Advance, so the source sees exactly the staleness the test sets.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        private DateTimeOffset _now = DateTimeOffset.UtcNow;

        public override DateTimeOffset GetUtcNow() => _now;

        internal void Advance(TimeSpan by) => _now += by;
    }

    /// <summary>
    /// Each request is recorded and answered with the next reply in the list; a request beyond the
    /// list throws IndexOutOfRangeException.
    /// </summary>
    private sealed class ScriptedHandler(params (HttpStatusCode Status, string Body)[] replies) : HttpMessageHandler
    {
        private int _next;

        internal List<string> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.TryGetValues("Authorization", out var auth);
            // With no Authorization header, auth stays null and interpolates as an empty string.
            Requests.Add($"{request.Method} {request.RequestUri!.AbsolutePath} {auth?.Single()}");
            var (status, body) = replies[_next++];
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }
}
