/*
 * Checks the single extraction that ExtractedServiceFixture runs before these tests. It covers the
 * extraction report route, the rows in the device's SQLite database, the attachment copied out of
 * the backup, and the integrity reports, including the forensic report being refused to a session
 * token. Requests go through service.Client, whose X-Device-Udid header selects the fixture
 * device. PostAsync is shared with the other test classes: it posts JSON, parses the body and
 * fails unless success is true. Scalar reads single values through ExtractionRuleTests.Query.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WeltaVio.TestSupport;

namespace WeltaVio.Service.Tests.Extraction;

/// <summary>The extraction job (POST /api/extract) and the reports on what it wrote, through the real host.</summary>
[Collection(ExtractedServiceCollection.Name)]
public sealed class ExtractionJobTests(ExtractedServiceFixture service)
{
    [Fact]
    public async Task Extract_FillsTheDeviceDatabase_AndTheReportRouteReturnsItsReport()
    {
        // The empty body names no device; the X-Device-Udid header on the fixture's client selects
        // it.
        var report = (await PostAsync(service.Client, "/api/extraction-report", new { })).GetProperty("report");
        Assert.Equal("Success", report.GetProperty("result").GetString());
        Assert.Equal(BackupFixture.Udid, report.GetProperty("deviceUdid").GetString());
        // The report's extracted count must equal the number of messages the fixture backup holds.
        Assert.Equal(BackupFixture.Messages.Length, report.GetProperty("messages").GetProperty("extracted").GetInt32());

        // The fixture holds three chats, and exactly one of them is the group named 'Weekend
        // plans'.
        Assert.Equal(3L, Scalar("SELECT COUNT(*) FROM Chats"));
        Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM Chats WHERE IsGroup = 1 AND DisplayName = 'Weekend plans'"));
        Assert.Equal((long)BackupFixture.Messages.Length, Scalar("SELECT COUNT(*) FROM Messages"));
        // M3's content must equal BackupFixture.AttributedOnlyText, so text that exists only in
        // the attributed body is decoded into Content.
        Assert.Equal(BackupFixture.AttributedOnlyText, Scalar("SELECT Content FROM Messages WHERE IosGuid = 'M3'"));
        Assert.Equal("M3", Scalar("SELECT ThreadOriginatorGuid FROM Messages WHERE IosGuid = 'M4'"));
        // The associated guid is stored with its 'p:0/' prefix intact.
        Assert.Equal("p:0/M2", Scalar("SELECT AssociatedMessageGuid FROM Messages WHERE IosGuid = 'M5'"));
        // The cast and Contains fail unless M7 is flagged edited and its EditHistory still holds
        // the original text.
        Assert.Contains(BackupFixture.EditedOriginalText, (string)Scalar("SELECT EditHistory FROM Messages WHERE IosGuid = 'M7' AND IsEdited = 1")!);
        // MessageDate is stored as the round-trip ISO 8601 ('O') string of the fixture message's
        // UTC time.
        Assert.Equal(BackupFixture.MessageDateUtc(0).ToString("O"), Scalar("SELECT MessageDate FROM Messages WHERE IosGuid = 'M1'"));
        Assert.Equal(9L, Scalar("SELECT COUNT(*) FROM Messages_fts"));   // every message but the reaction

        // The attachment files come out of the backup (under their SHA-1 names) into the device's attachments root.
        var jpeg = BackupFixture.Files().Single(f => f.RelativePath == BackupFixture.JpegRelativePath);
        // The stored path must lie under the fixture's attachments root and hold the same bytes as
        // the file in the backup.
        var linked = (string)Scalar("SELECT FilePath FROM Attachments WHERE MessageId = 'M6'")!;
        Assert.StartsWith(service.AttachmentsPath, linked);
        Assert.Equal(jpeg.Content, await File.ReadAllBytesAsync(linked));
    }

    [Fact]
    public async Task IntegrityReport_ListsEveryChatAgainstItsIosSourceCount_AndTheForensicReportNeedsTheFullToken()
    {
        // Each chat entry pairs the count found in the iOS source with the count extracted.
        var chats = (await PostAsync(service.Client, "/api/integrity-report", new { })).GetProperty("report").GetProperty("chats").EnumerateArray().ToList();

        Assert.Equal(3, chats.Count);
        // The per-chat source counts must add up to the fixture's message count.
        Assert.Equal(BackupFixture.Messages.Length, chats.Sum(c => c.GetProperty("iosSourceCount").GetInt32()));
        Assert.All(chats, c => Assert.Equal(c.GetProperty("iosSourceCount").GetInt32(), c.GetProperty("extractedCount").GetInt32()));
        // Status 0 for every chat; in the rule tests, a chat with an undecodable body reports
        // IntegrityStatus.Fail instead.
        Assert.All(chats, c => Assert.Equal(0, c.GetProperty("integrityStatus").GetInt32()));

        var forensic = await PostAsync(service.Client, "/api/integrity-report/forensic", new { });
        // Without a ChatId the forensic report covers the device, and here it has no rows.
        Assert.Equal(0, forensic.GetProperty("rowCount").GetInt32());
        Assert.Contains("Total unresolved: 0", forensic.GetProperty("payload").GetString());

        // A client with no token gets a session token from /api/session; that token may read the
        // ordinary integrity report but gets 403 on the forensic one, which the test token reads
        // above.
        using var anonymous = service.Host.CreateClient(token: null);
        var session = JsonDocument.Parse(await (await anonymous.PostAsync("/api/session", null)).Content.ReadAsStringAsync()).RootElement;
        using var web = service.Host.CreateClient(session.GetProperty("token").GetString());
        web.DefaultRequestHeaders.Add("X-Device-Udid", service.Udid);
        Assert.Equal(HttpStatusCode.OK, (await web.PostAsJsonAsync("/api/integrity-report", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await web.PostAsJsonAsync("/api/integrity-report/forensic", new { })).StatusCode);
    }

    /// <summary>
    /// Internal and static so other test classes can import it; the failure message carries the
    /// path and the whole body.
    /// </summary>
    internal static async Task<JsonElement> PostAsync(HttpClient client, string path, object body)
    {
        var response = await client.PostAsJsonAsync(path, body);
        var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        // The body is parsed before the check, so a non-JSON response fails in the parse rather
        // than in this assert.
        Assert.True(json.GetProperty("success").GetBoolean(), $"{path}: {json}");
        return json;
    }

    /// <summary>
    /// Reads the fixture device's database, whose path InitializeAsync resolved from the host.
    /// </summary>
    private object? Scalar(string sql) => ExtractionRuleTests.Query(service.DatabasePath, sql);
}
