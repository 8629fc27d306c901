/*
 * Checks the rules the licensing, entitlement-window, support-bundle and client-log code must
 * keep. Most tests build their subjects directly, with null loggers, fixed clocks and files in a
 * temporary folder made for each test. The licence tests push damaged or wrongly signed licence
 * files through the verifier, the file-backed source and the redeem path, and expect the free tier
 * and no file written. The entitlement test fixes the clock and walks the grace-period edges down
 * to the tick. The diagnostics tests check the redactor's replacements, the tail cut of an
 * oversized log and the log limiter's buckets, using a clock the test can move; only the redeem
 * test uses the shared host, for its status broadcaster.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WeltaVio.Core.Api;
using WeltaVio.Core.Entitlements;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Licensing;
using WeltaVio.Service.Diagnostics;
using WeltaVio.Service.Endpoints;
using WeltaVio.Service.Entitlements;
using WeltaVio.Service.Licensing;

namespace WeltaVio.Service.Tests.Session;

/// <summary>The rules the session, licence and diagnostics jobs rest on.</summary>
[Collection(ServiceHostCollection.Name)]
public sealed class SessionRuleTests(ServiceHostFactory host) : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so every test gets its own fresh
    /// folder, and Dispose removes it along with everything written into it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("weltavio-session-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// A well-formed payload that claims the Complete tier until 2099, used wherever a test needs
    /// the claim itself to look valid.
    /// </summary>
    private static readonly string CompletePayload =
        """{"tier":"Complete","expiresAt":"2099-01-01T00:00:00Z","customerId":"cus_forged","licensee":"Forged"}""";

    /// <summary>A licence file claiming Complete whose signature (and echoed key) were made by no one who holds the vendor's key.</summary>
    internal static string ForgedLicenseFile(string? payload = null, string? signature = null) => JsonSerializer.Serialize(new
    {
        Payload = payload ?? CompletePayload,
        Signature = signature ?? Convert.ToBase64String(RandomNumberGenerator.GetBytes(64)),
        PublicKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
    });

    /// <summary>
    /// A random 64-byte signature checked against the pinned key must throw
    /// InvalidOperationException with the exact message below. A key one byte short must also
    /// throw. The file source must then give no entitlement, both when the file is missing and for
    /// each of five damaged files, and an entitlement service over that source must fall back to no
    /// tier.
    /// </summary>
    [Fact]
    public void LicenceFile_IsRefused_WhenItsSignatureDoesNotVerify_OrTheFileIsDamaged()
    {
        var verifier = new LicenseVerifier();
        var pinned = Convert.FromBase64String(LicensePublicKeys.Resolve());
        var error = Assert.Throws<InvalidOperationException>(
            () => verifier.Verify(CompletePayload, RandomNumberGenerator.GetBytes(64), pinned));
        Assert.Equal("Invalid license signature", error.Message);
        // pinned[..31] drops the last byte of the pinned key; any exception type is accepted, and
        // the only check is that verification does not pass.
        Assert.ThrowsAny<Exception>(() => verifier.Verify(CompletePayload, RandomNumberGenerator.GetBytes(64), pinned[..31]));

        var path = Path.Combine(_dir, "license.json");
        var source = new DirectLicenseSource(verifier, NullLogger<DirectLicenseSource>.Instance, null, path);
        Assert.Null(source.TryGetEntitlement()); // no file: the free tier
        // Five ways a file can fail: a random signature, a signature that is not base64, a payload
        // that is not JSON, an empty payload, and a file cut off in the middle of the object.
        foreach (var content in new[]
                 {
                     ForgedLicenseFile(),
                     ForgedLicenseFile(signature: "not base64!"),
                     ForgedLicenseFile(payload: "{ not json"),
                     ForgedLicenseFile(payload: ""),
                     "{ \"Payload\": ",
                 })
        {
            File.WriteAllText(path, content);
            // The source is built only once, so Reload is called after each write to make it read
            // the path again, since no file watcher is involved.
            source.Reload();
            Assert.Null(source.TryGetEntitlement());
        }

        // The watcher is off, and the source last read the truncated file, so the tier shown here
        // comes from that failed read.
        var entitlements = new LicenseBackedEntitlementService(source, enableFileSystemWatcher: false);
        Assert.Equal(SubscriptionTier.None, entitlements.ActiveSubscription);
        Assert.Equal(EntitlementWindows.FreeReadWindowDays, entitlements.MessageWindowDays);
    }

    /// <summary>
    /// For a 200 answer carrying a forged file, a file with an empty payload, or a body that is not
    /// JSON, redeeming must report failure and leave no licence file at the path; a new timer for
    /// each blob keeps one case from leaking state into the next.
    /// </summary>
    [Fact]
    public async Task Redeem_ABlobThatDoesNotVerify_IsNotWritten()
    {
        var path = Path.Combine(_dir, "license.json");
        foreach (var blob in new[] { ForgedLicenseFile(), ForgedLicenseFile(payload: ""), "not json" })
        {
            // The client factory answers every request in process with the blob, so the .invalid
            // URL is never contacted.
            var timer = new LicenseRefreshTimer(
                host.Services.GetRequiredService<IStatusBroadcaster>(), new LicenseVerifier(), new AnsweringClientFactory(blob),
                NullLogger<LicenseRefreshTimer>.Instance,
                Options.Create(new LicenseRefreshTimerOptions { RedeemEndpointUrl = "http://licence.invalid/v1/license/redeem" }),
                path);

            Assert.False(await timer.RedeemAsync("WV-ACTIVATION-TOKEN", CancellationToken.None));
            Assert.False(File.Exists(path));
        }
    }

    /// <summary>
    /// A source over a file that does not exist gives the free tier, whose message cutoff lies 90
    /// days before the fixed clock and whose export cutoff lies 30 days before it; the rest of the
    /// test walks a Complete licence with Lep set through the edges of its grace periods.
    /// </summary>
    [Fact]
    public void EntitlementWindows_FreeCutoffsLieNinetyAndThirtyDaysBack_AndALicenceIsHonouredToTheLastDayOfItsGrace()
    {
        var now = new DateTime(2026, 6, 30, 12, 0, 0, DateTimeKind.Utc);
        var free = new LicenseBackedEntitlementService(
            new DirectLicenseSource(new LicenseVerifier(), NullLogger<DirectLicenseSource>.Instance, null, Path.Combine(_dir, "none.json")),
            enableFileSystemWatcher: false, now: () => now);
        Assert.Equal(now.AddDays(-90), MessageWindowPolicy.ResolveEntitlementCutoff(free, now));
        Assert.Equal(now.AddDays(-30), MessageWindowPolicy.ResolveExportCutoff(free, now));
        // A date ten days back with Unspecified kind lies after the 90-day cutoff, so it is not
        // clamped, yet the value returned must still carry Utc kind.
        var unspecified = DateTime.SpecifyKind(now.AddDays(-10), DateTimeKind.Unspecified);
        Assert.Equal(DateTimeKind.Utc, MessageWindowPolicy.ClampToCutoff(unspecified, now.AddDays(-90))!.Value.Kind);
        Assert.False(MessageWindowPolicy.WasClamped(unspecified, now.AddDays(-90)));

        var expiry = new DateTime(2026, 1, 31, 0, 0, 0, DateTimeKind.Utc);
        var annual = new LicenseEntitlement(LicenseTier.Complete, expiry, "c", Lep: true);
        // Annual cadence: the licence is live at the expiry instant, still in grace exactly 30
        // days later, and no longer honoured one tick after that, so the end of grace is
        // inclusive.
        Assert.True(annual.CompleteLive(expiry));
        Assert.True(annual.CompleteInGrace(expiry.AddDays(30)));
        Assert.False(annual.CompleteHonoured(expiry.AddDays(30).AddTicks(1)));
        Assert.Equal(30, LicenseEntitlement.LepGraceDaysFor(BillingCadence.Annual));
        // Monthly cadence gives 15 grace days; Lep ends 20 days before expiry, so its grace runs
        // until 5 days before expiry and it stops being honoured one tick later.
        var monthly = annual with { Cadence = BillingCadence.Monthly, LepExpiresAt = expiry.AddDays(-20) };
        Assert.Equal(15, monthly.LepGraceDays);
        Assert.True(monthly.LepInGrace(expiry.AddDays(-5)));
        Assert.False(monthly.LepHonoured(expiry.AddDays(-5).AddTicks(1)));
        // Expiry is one day before DateTime.MaxValue. Two days before MaxValue the licence is
        // still live, not in grace. At MaxValue itself it must count as in grace, so the grace
        // check has to cope with a 30-day end that would lie past MaxValue.
        var farFuture = annual with { ExpiresAt = DateTime.MaxValue.AddDays(-1) };
        Assert.False(farFuture.CompleteInGrace(DateTime.MaxValue.AddDays(-2)));
        Assert.True(farFuture.CompleteInGrace(DateTime.MaxValue));
    }

    /// <summary>
    /// Checks that the redactor replaces listed and unlisted identifiers in a mixed line, then that
    /// an oversized log is cut to its newest whole lines inside the zip.
    /// </summary>
    [Fact]
    public void SupportBundle_ScrubsUdidsNamesContactsAndAddresses_AndKeepsTheNewestTailWithinItsSizeCap()
    {
        const string udid = "00008110-0011223344556677";
        // The redactor's lists, in order: device UDIDs, device names, account names, and contact
        // names given in a longer and a shorter form.
        var redactor = new SupportBundleRedactor([udid], ["Ann's iPhone"], [@"HOST\jdoe"], ["Ann", "Ann Lee"]);
        var line = redactor.Redact(
            $"/backups/{udid}/Manifest.db from Ann's iPhone; Ann Lee and Ann wrote, not Annette; jdoe at C:\\Users\\jdoe\\x " +
            "mail ann@example.com phone +14155550123 peer 192.168.1.20 local 127.0.0.1 other 00008030-001A2B3C4D5E6F70 via 10.0.0.1.");

        Assert.DoesNotContain(udid, line);
        // This second UDID-shaped value is in no list, yet it must still be removed.
        Assert.DoesNotContain("00008030-001A2B3C4D5E6F70", line);
        // UDIDs become a token beginning with "udid-" rather than a bracketed label, which keeps
        // the path's shape.
        Assert.Contains("/backups/udid-", line);
        Assert.Contains("from [device];", line);
        // Both forms of the name become [contact] while the longer word that contains the name is
        // kept, so names match as whole words; a count of 2 shows the two-word form was replaced
        // once, not counted twice.
        Assert.Contains("[contact] and [contact] wrote, not Annette", line);
        // The bare account name becomes [user], and the profile path becomes %USERPROFILE%.
        Assert.Contains("[user] at %USERPROFILE%", line);
        Assert.Contains("mail [email] phone [phone] peer [ip] local 127.0.0.1", line);
        // The full stop right after the last address must survive the replacement.
        Assert.EndsWith("via [ip].", line);
        Assert.Equal(2, redactor.Counts[SupportBundleRedaction.ContactName]);
        // Upper-case and lower-case forms of one UDID must give the same token.
        Assert.Equal(redactor.Redact(udid), redactor.Redact(udid.ToLowerInvariant())); // one token per device

        var logs = Path.Combine(_dir, "Logs");
        Directory.CreateDirectory(logs);
        File.WriteAllText(Path.Combine(logs, "service.log"), string.Concat(Enumerable.Range(0, 400).Select(i => $"line {i:D3} of the service\n")));
        File.WriteAllText(Path.Combine(logs, "app.log"), "web app\n");
        // The shell folder and the bootstrap log do not exist, so only the two log files come
        // back, in name order.
        var sources = SupportBundleBuilder.Sources(logs, Path.Combine(_dir, "shell"), Path.Combine(_dir, "bootstrap.log"), []);
        Assert.Equal(["app.log", "service.log"], sources.Select(Path.GetFileName));

        // With a 1,000-byte cap the service log is cut to its tail, while the small app log fits
        // whole.
        var response = SupportBundleBuilder.Build(sources, redactor, Path.Combine(_dir, "out"), DateTime.UtcNow, maxSourceBytes: 1000);

        Assert.Equal("app.log", response.IncludedFiles[0]);
        Assert.StartsWith("service.log (last ", response.IncludedFiles[1]);
        using var zip = ZipFile.OpenRead(response.BundlePath);
        using var reader = new StreamReader(zip.GetEntry("service.log")!.Open());
        var tail = reader.ReadToEnd();
        // 1,000 is not a multiple of 24, so the cut lands in the middle of a line, and the text
        // kept must still start at a whole line.
        Assert.StartsWith("line ", tail); // the partial first line is dropped
        Assert.EndsWith("line 399 of the service", tail.TrimEnd());
        Assert.NotNull(zip.GetEntry(SupportBundleBuilder.ManifestEntryName));
    }

    /// <summary>
    /// Warnings fill the problem bucket; an Error and an Information entry are then refused too,
    /// while Debug has its own bucket. Once the window passes, the first entry admitted reports the
    /// 2 refused entries, and the next one reports none.
    /// </summary>
    [Fact]
    public void ClientLog_EachLevelBucketAdmitsItsCeilingPerWindow_AndTheDropsAreReportedOnceAfterTheWindow()
    {
        var now = DateTimeOffset.UtcNow;
        // The clock lambda captures the local variable now, so moving now forward also moves the
        // limiter's time.
        var limiter = new ClientLogRateLimiter(() => now);
        for (var i = 0; i < ClientLogRateLimiter.MaxProblemPerWindow; i++)
            Assert.True(limiter.TryAdmit(ClientLogLevel.Warning, out _));
        Assert.False(limiter.TryAdmit(ClientLogLevel.Error, out _));
        Assert.False(limiter.TryAdmit(ClientLogLevel.Information, out _));
        Assert.True(limiter.TryAdmit(ClientLogLevel.Debug, out var dropped)); // its own bucket
        Assert.Equal(0, dropped);

        now += ClientLogRateLimiter.Window;
        Assert.True(limiter.TryAdmit(ClientLogLevel.Warning, out dropped));
        Assert.Equal(2, dropped);
        Assert.True(limiter.TryAdmit(ClientLogLevel.Warning, out dropped));
        Assert.Equal(0, dropped);
    }

    /// <summary>
    /// Every client this factory makes answers any request with 200 and the given body as UTF-8
    /// JSON, without touching the network.
    /// </summary>
    private sealed class AnsweringClientFactory(string body) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(new Answering(body));

        private sealed class Answering(string body) : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
                => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }
}
