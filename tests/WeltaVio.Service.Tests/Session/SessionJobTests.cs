/*
 * Exercises the shared test host over HTTP and the events hub. It covers web-session tokens,
 * free-tier entitlements with no licence, redemption that the licence server refuses, a forged
 * licence file, settings persistence and broadcast, the storage-root change rules, and update
 * endpoints with no reachable feed. Several tests change state shared by every class in the
 * collection: the config file, the licence file, the state-machine repository and the storage-root
 * variable. They put it back in finally blocks or with a closing settings update.
 * WithoutStorageRootOverride clears the process-wide storage-root variable only while its delegate
 * runs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Stateless;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Licensing;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces.Orchestration;
using WeltaVio.Service.Orchestration;
using WeltaVio.Service.Tests.Redaction;
using static WeltaVio.Service.Tests.Browse.Browse;

namespace WeltaVio.Service.Tests.Session;

/// <summary>Session tokens, licence and entitlements, settings and updates, through the real host.</summary>
[Collection(ServiceHostCollection.Name)]
public sealed class SessionJobTests(ServiceHostFactory host)
{
    /// <summary>
    /// An anonymous POST to /api/session issues a web token, expected in the Bearer scheme; asking
    /// again replaces the earlier token.
    /// </summary>
    private async Task<string> NewWebTokenAsync()
    {
        using var anonymous = host.CreateClient(token: null);
        var (status, body) = await PostAsync(anonymous, "/api/session", new { });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Bearer", body.GetProperty("scheme").GetString());
        return body.GetProperty("token").GetString()!;
    }

    [Fact]
    public async Task WebToken_EachSessionReplacesThePrevious_AndItIsKeptToItsScopeAndToTheHeaderOutsideHubs()
    {
        // Two sessions in a row must give different tokens, and the first must then be refused.
        var first = await NewWebTokenAsync();
        var second = await NewWebTokenAsync();
        Assert.NotEqual(first, second);

        using (var stale = host.CreateClient(first))
            Assert.Equal(HttpStatusCode.Unauthorized, (await stale.PostAsJsonAsync("/api/ping", new { })).StatusCode);

        using var web = host.CreateClient(second);
        var (status, body) = await PostAsync(web, "/api/status", new { });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Running", body.GetProperty("status").GetString());
        // The web token is valid but its scope does not cover restart-ack, so the answer is 403
        // with ACCESS_DENIED. The updates test gets OK from the same endpoint with the test token.
        var outside = await web.PostAsJsonAsync("/api/updates/restart-ack", new { });
        Assert.Equal(HttpStatusCode.Forbidden, outside.StatusCode);
        Assert.Contains("ACCESS_DENIED", await outside.Content.ReadAsStringAsync());

        using var anonymous = host.CreateClient(token: null);
        // A token in the query string is refused on ordinary API routes but accepted on the hub
        // negotiate route.
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await anonymous.PostAsJsonAsync($"/api/ping?access_token={Uri.EscapeDataString(second)}", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.OK,
            (await anonymous.PostAsync($"/hubs/events/negotiate?negotiateVersion=1&access_token={Uri.EscapeDataString(second)}", null)).StatusCode);
    }

    [Fact]
    public async Task License_WithoutALicenceTheFreeTierApplies_RedeemIsRefusedByTheLicenceServer_AndAForgedFileIsRefused()
    {
        using var client = host.CreateClient(ServiceHostFactory.TestToken);

        // Free tier as checked here: subscription 0, history, redaction and the unlock flag off, a
        // 90-day message window and a 30-day export window.
        async Task AssertFreeTier()
        {
            var entitlement = JsonDocument.Parse(await client.GetStringAsync("/api/entitlements/current")).RootElement;
            Assert.True(entitlement.GetProperty("success").GetBoolean());
            Assert.Equal(0, entitlement.GetProperty("activeSubscription").GetInt32());
            Assert.False(entitlement.GetProperty("fullHistoryEnabled").GetBoolean());
            Assert.False(entitlement.GetProperty("redactionEnabled").GetBoolean());
            Assert.False(entitlement.GetProperty("lepUnlocked").GetBoolean());
            Assert.Equal(90, entitlement.GetProperty("messageWindowDays").GetInt32());
            Assert.Equal(30, entitlement.GetProperty("exportWindowDays").GetInt32());
            // The export engine stamps the free watermark by the tier this aggregator reports.
            var tier = host.Services.GetRequiredService<ILicenseAggregator>().GetEffectiveEntitlement().Tier;
            Assert.True(WeltaVio.Export.Watermark.WatermarkOverlay.ShouldApply(tier));
        }

        await AssertFreeTier();

        // A whitespace-only token is answered with EMPTY_TOKEN.
        var (_, empty) = await PostAsync(client, "/api/license/redeem", new { Token = " " });
        Assert.Equal("EMPTY_TOKEN", empty.GetProperty("errorCode").GetString());

        // The licence server refuses every redemption, so a well-formed token still gets HTTP 200,
        // with success false and REDEMPTION_FAILED in the body.
        var (status, refused) = await PostAsync(client, "/api/license/redeem", new { Token = "WV-ACTIVATION-TOKEN" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.Equal("REDEMPTION_FAILED", refused.GetProperty("errorCode").GetString());
        Assert.Equal("Activation token could not be redeemed. It may be expired, already used, or the service is offline.",
            refused.GetProperty("errorMessage").GetString());

        // The cast reaches the resolved licence file path and throws if another ILicenseSource is
        // registered. The file must not exist yet, so the forged file can be removed afterwards
        // without loss.
        var licenseFile = ((DirectLicenseSource)host.Services.GetRequiredService<ILicenseSource>()).LicenseFilePathResolved;
        Assert.False(File.Exists(licenseFile));
        // The forged file must not lift the tier; the free-tier checks must still hold after the
        // re-read.
        File.WriteAllText(licenseFile, SessionRuleTests.ForgedLicenseFile());
        try
        {
            // The fixed one-second wait covers the 300 ms re-read delay with margin.
            await Task.Delay(1000); // the entitlement service re-reads the file 300 ms after it changes
            await AssertFreeTier();
        }
        finally
        {
            File.Delete(licenseFile);
        }
    }

    [Fact]
    public async Task Settings_UpdatePersistsToTheConfigFileAndIsBroadcast_AndAStorageMoveWhileADeviceIsBusyIsRefused()
    {
        using var client = host.CreateClient(ServiceHostFactory.TestToken);
        await using var hub = await HubEvents.ConnectAsync(host, ServiceHostFactory.TestToken, "ServiceSettingsChanged");

        var (status, _) = await PostAsync(client, "/api/settings/update",
            new { EnableLinkPreviews = true, WebSessionThemePreference = "dark", ShowNotifications = false });
        Assert.Equal(HttpStatusCode.OK, status);

        // The saved file uses PascalCase names and nests the theme under WebSession, while the get
        // endpoint answers with flat camelCase names.
        var saved = JsonDocument.Parse(File.ReadAllText(WeltaVioPaths.SharedFile("service.config.json"))).RootElement;
        Assert.True(saved.GetProperty("EnableLinkPreviews").GetBoolean());
        Assert.Equal("dark", saved.GetProperty("WebSession").GetProperty("ThemePreference").GetString());
        var (_, settings) = await PostAsync(client, "/api/settings/get", new { });
        Assert.True(settings.GetProperty("enableLinkPreviews").GetBoolean());
        Assert.False(settings.GetProperty("showNotifications").GetBoolean());
        var labels = settings.GetProperty("storagePaths").EnumerateArray().Select(p => p.GetProperty("label").GetString()).ToList();
        // No storage path label may appear twice.
        Assert.Equal(labels.Distinct(), labels);
        await hub.WaitAsync("ServiceSettingsChanged", e => e.GetProperty("enableLinkPreviews").GetBoolean());

        var newRoot = Directory.CreateTempSubdirectory("weltavio-newroot-").FullName;
        // While the variable is set, any storage-root change is refused with 409 and a message
        // naming the variable.
        var (fixedStatus, fixedByEnvironment) = await PostAsync(client, "/api/settings/update", new { StorageRoot = newRoot });
        Assert.Equal(HttpStatusCode.Conflict, fixedStatus);
        Assert.Contains("WeltaVio_STORAGE_ROOT", fixedByEnvironment.GetProperty("errorMessage").GetString());

        // Storing a machine in Backup_InProgress for an unregistered udid makes the service see a
        // busy device. It is removed in finally so that later tests see no busy device.
        var machines = host.Services.GetRequiredService<IStateMachineRepository>();
        var device = Device.FromUdid("00008110-0000000000000013");
        await WithoutStorageRootOverride(async () =>
        {
            machines.Store(device.Udid, new StateMachine<DeviceState, DeviceTrigger>(DeviceState.Backup_InProgress), device,
                new DeviceContext { Device = device, Options = new BackupOptions() });
            try
            {
                var (busyStatus, busy) = await PostAsync(client, "/api/settings/update", new { StorageRoot = newRoot });
                Assert.Equal(HttpStatusCode.Conflict, busyStatus);
                Assert.Equal("A backup or extraction is in progress. Wait for it to finish, or cancel it, before changing the storage location.",
                    busy.GetProperty("errorMessage").GetString());
            }
            finally
            {
                machines.Remove(device.Udid);
            }
        });
        // Neither refusal may have written the new root into the bootstrap file.
        Assert.False(File.Exists(StorageRoot.BootstrapPath) && File.ReadAllText(StorageRoot.BootstrapPath).Contains(newRoot));
        // A non-recursive delete, which only succeeds if the refused moves left the folder empty.
        Directory.Delete(newRoot);
        // Sets ShowNotifications back to true after it was turned off above.
        await PostAsync(client, "/api/settings/update", new { ShowNotifications = true });
    }

    [Fact]
    public async Task Settings_TheDefaultExportFolderIsStoredAsTheReportsFolderAndReadBack()
    {
        using var client = host.CreateClient(ServiceHostFactory.TestToken);
        var (_, before) = await PostAsync(client, "/api/settings/get", new { });
        var folder = Path.Combine(Path.GetTempPath(), "weltavio-exports");

        // The folder is saved as the configuration's Reports path, which the asserts below read
        // from both the API and the registered ServiceConfiguration.
        var (status, _) = await PostAsync(client, "/api/settings/update", new { DefaultExportFolder = folder });
        Assert.Equal(HttpStatusCode.OK, status);
        // A save that does not name the folder leaves it.
        await PostAsync(client, "/api/settings/update", new { ShowNotifications = true });

        var (_, settings) = await PostAsync(client, "/api/settings/get", new { });
        Assert.Equal(folder, settings.GetProperty("defaultExportFolder").GetString());
        Assert.Equal(folder, host.Services.GetRequiredService<ServiceConfiguration>().Storage.Reports);
        // Restores the earlier value; when there was none, an empty string is sent.
        await PostAsync(client, "/api/settings/update", new { DefaultExportFolder = before.GetProperty("defaultExportFolder").GetString() ?? "" });
    }

    [Fact]
    public async Task StorageRootChange_RefusesARelativePathAMissingParentAndAFolderThatHoldsFiles()
    {
        using var client = host.CreateClient(ServiceHostFactory.TestToken);
        var occupied = Directory.CreateTempSubdirectory("weltavio-occupied-").FullName;
        File.WriteAllText(Path.Combine(occupied, "other.txt"), "not ours");
        try
        {
            await WithoutStorageRootOverride(async () =>
            {
                // A relative path is refused with 400 before any folder is examined.
                var (relativeStatus, relative) = await PostAsync(client, "/api/settings/update", new { StorageRoot = "relative/root" });
                Assert.Equal(HttpStatusCode.BadRequest, relativeStatus);
                Assert.Contains("must be a full path", relative.GetProperty("errorMessage").GetString());

                // The parent of this path does not exist, so the request is refused with 400.
                var missing = Path.Combine(occupied, "no-such-parent", "root");
                var (missingStatus, missingParent) = await PostAsync(client, "/api/settings/update", new { StorageRoot = missing });
                Assert.Equal(HttpStatusCode.BadRequest, missingStatus);
                Assert.Contains("does not exist", missingParent.GetProperty("errorMessage").GetString());

                // A folder that already holds a file is refused with 409 and
                // STORAGE_ROOT_NOT_EMPTY.
                var (occupiedStatus, notEmpty) = await PostAsync(client, "/api/settings/update", new { StorageRoot = occupied });
                Assert.Equal(HttpStatusCode.Conflict, occupiedStatus);
                Assert.Equal("STORAGE_ROOT_NOT_EMPTY", notEmpty.GetProperty("errorCode").GetString());
            });
            // The refused change must leave the occupied folder exactly as it was.
            Assert.Equal(["other.txt"], Directory.GetFileSystemEntries(occupied).Select(Path.GetFileName));
        }
        finally
        {
            Directory.Delete(occupied, recursive: true);
        }
    }

    [Fact]
    public async Task Updates_StatusCheckDeferApplyAndRestartAck_RunWithoutAReachableFeed()
    {
        using var client = host.CreateClient(ServiceHostFactory.TestToken);

        var (_, status) = await PostAsync(client, "/api/updates/status", new { });
        Assert.True(status.GetProperty("success").GetBoolean());
        Assert.False(status.GetProperty("updateAvailable").GetBoolean());

        var (checkStatus, check) = await PostAsync(client, "/api/updates/check", new { });
        Assert.Equal(HttpStatusCode.OK, checkStatus);
        Assert.False(check.GetProperty("success").GetBoolean());
        // With no reachable feed the check fails softly: HTTP 200, success false, and an error
        // naming the manifest.json it could not fetch.
        Assert.Contains("manifest.json", check.GetProperty("errorMessage").GetString());
        Assert.False(check.GetProperty("updateAvailable").GetBoolean());

        // A deferral two days ahead must round-trip through defer and status to within one second;
        // ToUniversalTime normalises whatever DateTime kind the JSON parse returns.
        var until = DateTime.UtcNow.AddDays(2);
        var (_, deferred) = await PostAsync(client, "/api/updates/defer", new { DeferUntilUtc = until });
        Assert.Equal(until, deferred.GetProperty("deferUntilUtc").GetDateTime().ToUniversalTime(), TimeSpan.FromSeconds(1));
        (_, status) = await PostAsync(client, "/api/updates/status", new { });
        Assert.Equal(until, status.GetProperty("deferUntilUtc").GetDateTime().ToUniversalTime(), TimeSpan.FromSeconds(1));
        var before = DateTime.UtcNow;
        (_, deferred) = await PostAsync(client, "/api/updates/defer", new { DeferUntilUtc = before.AddDays(-1) });
        Assert.InRange(deferred.GetProperty("deferUntilUtc").GetDateTime().ToUniversalTime(), before.AddSeconds(-1), DateTime.UtcNow);

        var (_, apply) = await PostAsync(client, "/api/updates/apply", new { Version = "99.0.0" });
        Assert.Equal(2, apply.GetProperty("outcome").GetInt32()); // NotAvailable: nothing has been offered

        // An unknown apply id is still acknowledged with success, and the test token may call this
        // endpoint.
        var (ackStatus, ack) = await PostAsync(client, "/api/updates/restart-ack", new { ApplyId = "no-such-apply" });
        Assert.Equal(HttpStatusCode.OK, ackStatus);
        Assert.True(ack.GetProperty("success").GetBoolean());
    }

    /// <summary>The host runs with WeltaVio_STORAGE_ROOT set, which fixes the storage root; the gate's other rules need it unset.</summary>
    private static async Task WithoutStorageRootOverride(Func<Task> body)
    {
        // The value is saved and restored in finally because the host and other tests read this
        // process-wide variable.
        var value = Environment.GetEnvironmentVariable("WeltaVio_STORAGE_ROOT");
        Environment.SetEnvironmentVariable("WeltaVio_STORAGE_ROOT", null);
        try
        {
            await body();
        }
        finally
        {
            Environment.SetEnvironmentVariable("WeltaVio_STORAGE_ROOT", value);
        }
    }
}
