/*
 * Uses the shared host that already holds an extracted device to check two things. First, that hub
 * events broadcast for a device reach a caller only through the group of a device the caller owns.
 * Second, that client log reports and client error reports land in the service's log files and
 * that the support bundle zips those logs with udids, device names, contact names and emails
 * replaced. HTTP calls go through PostAsync, which returns the status and the parsed JSON body,
 * and hub traffic goes through HubEvents, which records every received event.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.Models;
using WeltaVio.Service.Diagnostics;
using WeltaVio.Service.Tests.Extraction;
using WeltaVio.Service.Tests.Redaction;
using WeltaVio.TestSupport;
using static WeltaVio.Service.Tests.Browse.Browse;

namespace WeltaVio.Service.Tests.Session;

/// <summary>Live events and diagnostics on the host that holds the extracted fixture device.</summary>
[Collection(ExtractedServiceCollection.Name)]
public sealed class DiagnosticsJobTests(ExtractedServiceFixture service)
{
    [Fact]
    public async Task Hub_TakesTheWebToken_AndADeviceGroupsEventsReachOnlyTheGroupOfADeviceTheCallerOwns()
    {
        using var anonymous = service.Host.CreateClient(token: null);
        // An anonymous call opens a web session, and its token authenticates the hub connection,
        // which records RedactionViewDeleted events.
        var (_, session) = await PostAsync(anonymous, "/api/session", new { });
        await using var hub = await HubEvents.ConnectAsync(service.Host, session.GetProperty("token").GetString()!, "RedactionViewDeleted");
        // A udid for which the caller owns no device; joining its group must not lead to its
        // events being delivered.
        const string notOwned = "00008110-00000000000000FF";
        await hub.JoinDeviceGroupAsync(notOwned);
        await hub.JoinDeviceGroupAsync(service.Udid);

        var broadcaster = service.Host.Services.GetRequiredService<IRedactionEventBroadcaster>();
        // The unowned event is broadcast before the owned one that the test waits for.
        await broadcaster.BroadcastViewDeletedAsync(notOwned, "view-not-owned", "chat");
        await broadcaster.BroadcastViewDeletedAsync(service.Udid, "view-owned", "chat");

        var received = await hub.WaitAsync("RedactionViewDeleted", e => HubEvents.Has(e, "viewId", "view-owned"));
        Assert.Equal(service.Udid, received.GetProperty("deviceUdid").GetString());
        // Checked against everything the hub recorded, not just the awaited event.
        Assert.DoesNotContain(hub.Received, r => HubEvents.Has(r.Event, "viewId", "view-not-owned"));
    }

    [Fact]
    public async Task ClientReportsLandInTheirLogs_AndTheSupportBundleZipsThemWithUdidsNamesAndContactsScrubbed()
    {
        var client = service.Client;
        var personal = $"device {service.Udid} named {BackupFixture.DeviceName}, chat with Alice Anders <alice@example.com>";
        // The message carries the device udid, the device name, a contact name and an email
        // address, followed by a second line that tries to forge a DeviceUdid field. The log line
        // is expected to keep it on one line, mark the forged value as DeviceUdid(client) and
        // report the device as n/a.
        var (logStatus, log) = await PostAsync(client, "/api/web-diagnostics/client-log",
            new { Level = "Warn", Category = "support-test", Message = personal + "\nDeviceUdid=forged" });
        Assert.Equal(HttpStatusCode.OK, logStatus);
        Assert.True(log.GetProperty("written").GetBoolean());
        // A message that is only whitespace and newlines is answered with written false rather
        // than an error.
        var (_, blank) = await PostAsync(client, "/api/web-diagnostics/client-log", new { Level = "Error", Message = " \n " });
        Assert.False(blank.GetProperty("written").GetBoolean());
        // Client errors go to service.log, not app.log, as the following asserts check.
        var (errorStatus, _) = await PostAsync(client, "/api/diagnostics/client-error",
            new { ExceptionType = "TypeError", Message = "x is undefined for " + BackupFixture.DeviceName, Source = "window.onerror" });
        Assert.Equal(HttpStatusCode.OK, errorStatus);

        // The logs folder is resolved from the host's own storage configuration, the same way the
        // service finds it.
        var logs = LogDirectoryResolver.Resolve(service.Host.Services.GetRequiredService<StorageConfiguration>());
        var appLog = Read(Path.Combine(logs, "app.log"));
        Assert.Contains($"WebApp[support-test] {personal} DeviceUdid(client)=forged (device=n/a)", appLog);
        Assert.DoesNotContain("x is undefined", appLog);
        Assert.Contains("WebApp unhandled exception | Source=window.onerror Type=TypeError", Read(Path.Combine(logs, "service.log")));

        var (status, bundle) = await PostAsync(client, "/api/diagnostics/support-bundle", new { });
        Assert.Equal(HttpStatusCode.OK, status);
        var included = bundle.GetProperty("includedFiles").EnumerateArray().Select(f => f.GetString()).ToList();
        Assert.Contains("app.log", included);
        Assert.Contains("service.log", included);
        using var zip = ZipFile.OpenRead(bundle.GetProperty("bundlePath").GetString()!);
        // All bundle entries, the manifest included, are joined, so the redaction checks cover
        // every file in the zip.
        var text = string.Concat(zip.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
        // The manifest lists one redaction kind per line after "Replaced:". Lines are trimmed and
        // empty ones dropped before checking for repeats.
        var replaced = new StreamReader(zip.GetEntry(SupportBundleBuilder.ManifestEntryName)!.Open()).ReadToEnd()
            .Split("Replaced:")[1].Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Assert.Equal(replaced.Distinct(), replaced); // each redaction kind once
        // The udid is expected to become a token starting with "udid-", and the name, contact and
        // email to become bracketed placeholders.
        Assert.Contains("WebApp[support-test] device udid-", text);
        Assert.Contains("named [device], chat with [contact] <[email]>", text);
        // The comparison ignores case, so a lower- or upper-cased copy of any value also fails the
        // test.
        foreach (var secret in new[] { service.Udid, BackupFixture.DeviceName, "Alice Anders", "alice@example.com" })
            Assert.DoesNotContain(secret, text, StringComparison.OrdinalIgnoreCase);
    }

    private static string Read(string path)
    {
        // Sharing ReadWrite and Delete lets this read open a log file that the host's logger still
        // holds open for writing.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return reader.ReadToEnd();
    }
}
