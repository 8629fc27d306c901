/*
 * Tests the shell's startup path. A second launch hands its URI over a named pipe to the owning
 * instance. Toast and activation URIs are parsed, and links are held until the page or the service
 * is ready. A version guard and a startup navigator decide whether to attach to a running service.
 * The service port is found from the environment, the config file or a default, and a TCP probe
 * checks that something is listening there. Fakes record each call as a string, so tests compare
 * ordered call lists. Tests that change environment variables restore them in finally.
 */
using Shared.Environment;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Shell.Startup;
using WeltaVio.App.Shell.TitleBar;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Licensing;

namespace WeltaVio.App.Shell.Tests;

public class StartupTests
{
    /// <summary>
    /// Taking the scheme from EnvironmentalTruth keeps every URI in these tests on the configured
    /// activation scheme.
    /// </summary>
    private static readonly string Scheme = EnvironmentalTruth.ActivationScheme;

    [Fact]
    public async Task A_second_launch_forwards_its_uri_over_the_pipe_to_the_owner_and_stops()
    {
        // A fresh GUID pipe name keeps this owner from meeting followers from other tests or runs.
        var pipe = "weltavio-test-" + Guid.NewGuid().ToString("N");
        var received = new List<string>();
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that
        // completes the source from the pipe callback.
        var forwardedArrived = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var owner = new NamedPipeActivationForwarder(pipe);
        using var follower = new NamedPipeActivationForwarder(pipe);

        // The owner's own URI reaches the callback directly, while forwarded URIs arrive later
        // from the pipe, so the list is locked on both sides.
        var ownerDecision = await ActivationStartup.DecideAsync(true, $"{Scheme}://open/Devices", owner, uri =>
        {
            lock (received) received.Add(uri);
            if (uri.Contains("activate")) forwardedArrived.TrySetResult(uri);
        });
        // This callback throws, so the test fails if a follower handles its URI locally instead of
        // sending it to the owner.
        var followerDecision = await ActivationStartup.DecideAsync(false, $"{Scheme}://activate?token=abc", follower, _ => throw new InvalidOperationException());
        // With no URI the follower still takes the Forwarder role, but its flag is false because
        // nothing was delivered.
        var silentFollower = await ActivationStartup.DecideAsync(false, null, follower, _ => { });

        Assert.Equal(new StartupDecision(StartupRole.Owner, false), ownerDecision);
        Assert.Equal(new StartupDecision(StartupRole.Forwarder, true), followerDecision);
        Assert.Equal(new StartupDecision(StartupRole.Forwarder, false), silentFollower);
        // The forwarded URI may arrive after DecideAsync returns, so the test waits up to ten
        // seconds for it.
        Assert.Equal($"{Scheme}://activate?token=abc", await forwardedArrived.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        lock (received) Assert.Equal($"{Scheme}://open/Devices", received[0]);
    }

    [Fact]
    public async Task Forwarding_with_no_owner_listening_reports_failure()
    {
        Exception? reported = null;
        // The second argument receives forwarding errors; with no owner on this pipe, an exception
        // must reach it.
        using var follower = new NamedPipeActivationForwarder("weltavio-test-" + Guid.NewGuid().ToString("N"), (ex, _) => reported = ex);

        var decision = await ActivationStartup.DecideAsync(false, $"{Scheme}://activate?token=abc", follower, _ => { });

        Assert.Equal(new StartupDecision(StartupRole.Forwarder, false), decision);
        Assert.NotNull(reported);
    }

    /// <summary>
    /// Section names match regardless of case and allow a trailing slash. An unknown name, a deeper
    /// path, the activate host, another scheme or empty input all return false and leave section at
    /// its default.
    /// </summary>
    [Theory]
    [InlineData("{0}://open/Settings", true, AppSection.Settings)]
    [InlineData("{0}://OPEN/devices/", true, AppSection.Devices)]
    [InlineData("{0}://open/Nowhere", false, default(AppSection))]
    [InlineData("{0}://open/a/b", false, default(AppSection))]
    [InlineData("{0}://activate/Settings", false, default(AppSection))]
    [InlineData("other://open/Settings", false, default(AppSection))]
    [InlineData("", false, default(AppSection))]
    public void Toast_links_resolve_only_to_a_real_section(string template, bool resolves, AppSection expected)
    {
        Assert.Equal(resolves, ToastActivationUri.TryResolveSection(string.Format(template, Scheme), out var section));
        Assert.Equal(expected, section);
    }

    [Fact]
    public void A_cold_start_toast_link_is_posted_once_the_page_is_ready_and_not_before()
    {
        var posted = new List<string>();
        // The holder keeps a link until AppReady is called, and the receiver calls AppReady when
        // it gets the Ready event.
        var holder = new ShellSectionLinkHolder(posted.Add);
        var receiver = new ShellAppEventReceiver(_ => { }, onAppReady: holder.AppReady);

        Assert.True(ToastActivationUri.TryResolveSection($"{Scheme}://open/Devices", out var section));
        holder.Navigate(section);
        Assert.Empty(posted);

        receiver.Receive(ShellAppEvents.Ready);
        // A second Ready event must not post the held link again.
        receiver.Receive(ShellAppEvents.Ready);
        Assert.Equal(["shell.nav.section:Devices"], posted);

        // Once the page is ready, Navigate posts at once in the "shell.nav.section:<name>" form.
        holder.Navigate(AppSection.Support);
        Assert.Equal(["shell.nav.section:Devices", "shell.nav.section:Support"], posted);
    }

    [Fact]
    public async Task An_activation_link_is_held_until_the_service_is_ready_and_redeemed_once()
    {
        var client = new RecordingRedeemClient(new RedeemOutcome(true, null, null));
        var ready = false;
        var failures = new List<string>();
        var rejections = new List<ActivationUriError>();
        // ready is captured by the lambda, so flipping it later changes what the dispatcher sees.
        var dispatcher = new ActivationDispatcher(client, Scheme, () => ready, failures.Add, reportRejected: rejections.Add);

        await dispatcher.DispatchAsync($"{Scheme}://activate?token=first");
        // While the service is not ready only one activation is held, and the later one replaces
        // the earlier, so "first" is never redeemed.
        await dispatcher.DispatchAsync($"{Scheme}://activate?token=second");
        Assert.True(dispatcher.HasPendingActivation);
        Assert.Empty(client.Tokens);

        ready = true;
        await dispatcher.FlushPendingAsync();
        // Redeeming the same token again after the flush is not expected to reach the client; a
        // URI with another host must be rejected as WrongHost.
        await dispatcher.DispatchAsync($"{Scheme}://activate?token=second");
        await dispatcher.DispatchAsync($"{Scheme}://elsewhere?token=x");

        Assert.Equal(["second"], client.Tokens);
        Assert.False(dispatcher.HasPendingActivation);
        Assert.Equal([ActivationUriError.WrongHost], rejections);
        Assert.Empty(failures);
    }

    [Fact]
    public async Task Redemption_failures_are_reported_unless_an_already_redeemed_code_meets_a_pro_app()
    {
        var failures = new List<string>();
        var alreadyRedeemed = new RedeemOutcome(false, ActivationDispatcher.AlreadyRedeemedCode, "Already used.");

        // An already-redeemed code is silent only when isAlreadyPro returns true; without it, the
        // outcome's message is reported. A thrown HttpRequestException reports its own message.
        await new ActivationDispatcher(new RecordingRedeemClient(alreadyRedeemed), Scheme, () => true, failures.Add, isAlreadyPro: () => true)
            .DispatchAsync($"{Scheme}://activate?token=t");
        await new ActivationDispatcher(new RecordingRedeemClient(alreadyRedeemed), Scheme, () => true, failures.Add)
            .DispatchAsync($"{Scheme}://activate?token=t");
        await new ActivationDispatcher(new RecordingRedeemClient(new HttpRequestException("refused")), Scheme, () => true, failures.Add)
            .DispatchAsync($"{Scheme}://activate?token=t");

        Assert.Equal(["Already used.", "refused"], failures);
    }

    [Fact]
    public void The_version_guard_attaches_only_to_the_exact_same_version_unless_not_enforced()
    {
        // Surrounding whitespace is ignored in the comparison, but letter case is not.
        var match = ShellVersionGuard.Evaluate("v1.2.3.4", " v1.2.3.4 ", 20001, enforce: true);
        // The service's content root is expected in the refusal message beside the port and the
        // other version.
        var other = ShellVersionGuard.Evaluate("v1.2.3.4", "v1.2.3.5", 20001, enforce: true, serviceContentRoot: @"C:\Dev\WeltaVio");
        // A blank service version counts as unidentified and is refused while enforcement is on.
        var silent = ShellVersionGuard.Evaluate("v1.2.3.4", "  ", 20001, enforce: true);
        // With enforcement off, the case-differing version still attaches but reports Matched as
        // false.
        var debug = ShellVersionGuard.Evaluate("v1.2.3.4", "V1.2.3.4", 20001, enforce: false);

        Assert.Equal((ShellVersionVerdict.Attach, true), (match.Verdict, match.Matched));
        Assert.Equal((ShellVersionVerdict.Refuse, false), (other.Verdict, other.Matched));
        Assert.Contains("port 20001 is v1.2.3.5", other.Message);
        Assert.Contains(@"running from C:\Dev\WeltaVio", other.Message);
        Assert.Equal(ShellVersionVerdict.Refuse, silent.Verdict);
        Assert.Contains("could not identify", silent.Message);
        Assert.Contains(ShellVersionGuard.UnidentifiedServiceVersion, silent.Message);
        Assert.Equal((ShellVersionVerdict.Attach, false), (debug.Verdict, debug.Matched));
    }

    [Fact]
    public async Task The_navigator_waits_for_the_service_then_navigates_once_its_version_matches()
    {
        var surface = new RecordingSurface();
        var probes = 0;
        // The probe fails once and then succeeds, and delay finishes at once, so the retry loop
        // runs without real waiting.
        using var navigator = new ShellStartupNavigator(
            surface,
            probe: (_, _) => Task.FromResult(++probes > 1),
            resolvePort: () => 20002,
            buildOrigin: port => $"http://127.0.0.1:{port}",
            delay: (_, _) => Task.CompletedTask,
            identify: (_, _) => Task.FromResult(new ShellServiceIdentity("v9", null)),
            shellVersion: "v9");
        string? verified = null;
        navigator.ServiceVersionVerified += v => verified = v;
        // Navigation completes synchronously, inside the surface's Navigate call.
        surface.OnNavigate = _ => navigator.ReportNavigationCompleted(true);

        await navigator.RunAsync();

        Assert.True(navigator.HasSucceeded);
        Assert.Equal(2, navigator.Attempts);
        // One waiting entry per probe attempt comes first, then navigation to the resolved origin,
        // and content only after navigation completes.
        Assert.Equal(["waiting", "waiting", "navigate http://127.0.0.1:20002", "content"], surface.Calls);
        Assert.Equal("v9", verified);
    }

    [Fact]
    public async Task The_navigator_refuses_another_version_without_navigating_and_retries_after_a_failed_navigation()
    {
        var refusing = new RecordingSurface();
        // The service reports v8 from another root while the shell is v9 with enforcement on.
        using var refused = new ShellStartupNavigator(refusing, (_, _) => Task.FromResult(true), () => 20003, p => $"http://127.0.0.1:{p}",
            (_, _) => Task.CompletedTask, (_, _) => Task.FromResult(new ShellServiceIdentity("v8", @"C:\Other")), "v9", enforceVersionMatch: true);
        await refused.RunAsync();

        var retrying = new RecordingSurface();
        using var retried = new ShellStartupNavigator(retrying, (_, _) => Task.FromResult(true), () => 20003, p => $"http://127.0.0.1:{p}",
            (_, _) => Task.CompletedTask, (_, _) => Task.FromResult(new ShellServiceIdentity("v9", null)), "v9");
        var navigations = 0;
        // The first navigation reports failure with a reason and the second succeeds, which drives
        // exactly one retry.
        retrying.OnNavigate = _ => retried.ReportNavigationCompleted(++navigations > 1, "ConnectionAborted");
        await retried.RunAsync();

        Assert.True(refused.HasRefused);
        Assert.Equal("waiting", refusing.Calls[0]);
        Assert.StartsWith("fatal WeltaVio found a different version", refusing.Calls[1]);
        // The refusal shows waiting and then one fatal message, and never navigates.
        Assert.Equal(2, refusing.Calls.Count);
        Assert.Equal(2, navigations);
        Assert.Equal("content", retrying.Calls[^1]);
    }

    [Fact]
    public void The_shell_finds_the_service_port_as_the_service_binds_it_env_then_config_then_default()
    {
        var appData = Path.Combine(Path.GetTempPath(), "weltavio-port-" + Guid.NewGuid().ToString("N"));
        // Both variables are saved so the finally block can put the process environment back.
        var (envBefore, appDataBefore) = (Environment.GetEnvironmentVariable("WeltaVio_PORT"), Environment.GetEnvironmentVariable("LOCALAPPDATA"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", appData);
        try
        {
            // An unparseable port in the environment is ignored; with no config file yet, the
            // default port is used.
            Environment.SetEnvironmentVariable("WeltaVio_PORT", "not a port");
            Assert.Equal(PortResolver.DefaultPort, PortResolver.LoadPortFromConfig());

            Directory.CreateDirectory(Path.GetDirectoryName(WeltaVioPaths.SharedFile("service.config.json"))!);
            // The config parser must accept a comment and a trailing comma and read the lower-case
            // "port" key.
            File.WriteAllText(WeltaVioPaths.SharedFile("service.config.json"), "{ /* edited */ \"port\": 23456, }");
            Assert.Equal(23456, PortResolver.LoadPortFromConfig());

            Environment.SetEnvironmentVariable("WeltaVio_PORT", "24567");
            Assert.Equal("http://127.0.0.1:24567", PortResolver.ResolveAppOrigin());
        }
        finally
        {
            Environment.SetEnvironmentVariable("WeltaVio_PORT", envBefore);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", appDataBefore);
            Directory.Delete(appData, recursive: true);
        }
    }

    [Fact]
    public async Task The_probe_sees_a_listener_on_the_loopback_port_and_nothing_once_it_stops()
    {
        // Port 0 lets the OS pick a free port, read back from LocalEndpoint.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;

        Assert.True(await ServiceReachabilityProbe.IsServiceListeningAsync(port));
        listener.Stop();
        Assert.False(await ServiceReachabilityProbe.IsServiceListeningAsync(port));
    }

    /// <summary>
    /// Records each redeemed token, then returns either the fixed outcome or a faulted task,
    /// depending on the constructor used.
    /// </summary>
    private sealed class RecordingRedeemClient : IActivationRedeemClient
    {
        private readonly RedeemOutcome? _outcome;
        private readonly Exception? _fault;

        internal RecordingRedeemClient(RedeemOutcome outcome) => _outcome = outcome;

        internal RecordingRedeemClient(Exception fault) => _fault = fault;

        internal List<string> Tokens { get; } = [];

        public Task<RedeemOutcome> RedeemAsync(string token, CancellationToken cancellationToken)
        {
            Tokens.Add(token);
            return _fault is null ? Task.FromResult(_outcome!) : Task.FromException<RedeemOutcome>(_fault);
        }
    }

    /// <summary>
    /// Records every surface call as a string in order, and runs OnNavigate inside Navigate so a
    /// test can report completion synchronously.
    /// </summary>
    private sealed class RecordingSurface : IShellStartupSurface
    {
        internal List<string> Calls { get; } = [];

        internal Action<string>? OnNavigate { get; set; }

        public void ShowWaiting() => Calls.Add("waiting");

        public void ShowFailure(string message) => Calls.Add("failure");

        public void ShowFatal(string message) => Calls.Add("fatal " + message);

        public void ShowContent() => Calls.Add("content");

        public void Navigate(string appOrigin)
        {
            Calls.Add("navigate " + appOrigin);
            OnNavigate?.Invoke(appOrigin);
        }
    }
}
