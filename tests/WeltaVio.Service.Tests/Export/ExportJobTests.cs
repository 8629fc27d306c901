/*
 * Drives the export endpoints of the shared in-process host over HTTP and checks what comes back:
 * JSON bodies, artifacts opened as PDFs with PdfPig or as zip archives, and the job folders left
 * on disk. Each test looks up a chat id by display name and builds a start body through Body,
 * which lays an anonymous object's properties over the defaults. Most tests then fetch the result
 * or artifact by the export id that StartAsync returns. The host is shared across tests, so the
 * folder checks compare counts taken before and after rather than expecting an empty exports
 * folder.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Service.Tests.Extraction;
using WeltaVio.TestSupport;

namespace WeltaVio.Service.Tests.Export;

/// <summary>
/// Export a conversation (start, result, artifact, cancel), batch export and the export preview, through the real host
/// on the extracted fixture backup. No licence is present: the free tier's gates and 30-day export window apply.
/// </summary>
[Collection(ExtractedServiceCollection.Name)]
public sealed class ExportJobTests(ExtractedServiceFixture service)
{
    /// <summary>
    /// Template id that Body sends by default; the assertions expect this template's output to be
    /// named "Authentic.pdf".
    /// </summary>
    private const string Authentic = "00000000-0000-0000-0000-000000000001";
    /// <summary>
    /// Only the start of the watermark is matched, as a substring of the extracted text.
    /// </summary>
    private const string FreeWatermark = "WeltaVio Free — Upgrade at";

    [Fact]
    public async Task Export_MakesThePdfOfTheChat_WithItsMessagesAndTheFreeWatermark_AndTheArtifactServesIt()
    {
        var (exportId, start) = await StartAsync(await ChatIdAsync("Alice Anders"));
        Assert.Equal("Authentic.pdf", start.GetProperty("suggestedFileName").GetString());

        var result = await PostAsync("/api/export/result", new { ExportId = exportId });
        Assert.Equal("Complete", result.GetProperty("status").GetString());
        Assert.Equal(5, result.GetProperty("totalMessagesAttempted").GetInt32());

        var artifact = await service.Client.GetAsync($"/api/export/artifact/{exportId}");
        Assert.Equal("application/pdf", artifact.Content.Headers.ContentType?.MediaType);
        Assert.Equal("Authentic.pdf", artifact.Content.Headers.ContentDisposition?.FileName);
        var text = PdfText(await artifact.Content.ReadAsByteArrayAsync());
        // Both phrases must be present and in this order: a missing first phrase gives -1 and
        // fails the first test, and a missing second phrase gives -1, which no index can be below.
        Assert.True(text.IndexOf("Hello Alice here") >= 0 && text.IndexOf("Hello Alice here") < text.IndexOf("Hi Alice, lunch tomorrow?"));
        Assert.Contains(BackupFixture.AttributedOnlyText, text);
        Assert.Contains(FreeWatermark, text);
        // Dated 200 days back: outside the free tier's export window.
        Assert.DoesNotContain("An old note from last year", text);
    }

    [Fact]
    public async Task ChatBundle_IsAZipOfThePdfAndManifest_AndSeparateFiles_AFolderOfThePdf_WithThePhotoInThePdf()
    {
        var bob = await ChatIdAsync("Bob Brown");
        // The bundle's start response already reports the zip content type before any artifact is
        // fetched.
        var (bundleId, bundle) = await StartAsync(bob, new { OutputMode = ExportOutputMode.ChatBundle });
        Assert.Equal("application/zip", bundle.GetProperty("contentType").GetString());
        using (var zip = await ArtifactZipAsync(bundleId))
        {
            // Order() sorts the entry names, so the check does not depend on the order entries
            // were written to the archive.
            Assert.Equal(new[] { "Authentic.pdf", "manifest.json" }, zip.Entries.Select(e => e.FullName).Order().ToArray());
            using var manifest = JsonDocument.Parse(zip.GetEntry("manifest.json")!.Open());
            Assert.Equal("Bob Brown", manifest.RootElement.GetProperty("chatName").GetString());
            using var pdf = PdfDocument.Open(Read(zip.GetEntry("Authentic.pdf")!));
            Assert.Contains("Bob sends a photo", pdf.GetPage(1).Text);
            // Exactly one image on the first page is the chat's photo, embedded in the PDF itself.
            Assert.Single(pdf.GetPage(1).GetImages());
        }

        // SeparateFiles is also served as a zip (ArtifactZipAsync asserts the content type),
        // holding only the PDF with no manifest.
        var (folderId, _) = await StartAsync(bob, new { OutputMode = ExportOutputMode.SeparateFiles });
        using var folder = await ArtifactZipAsync(folderId);
        Assert.Equal("Authentic.pdf", Assert.Single(folder.Entries).FullName);
    }

    [Fact]
    public async Task LegalPackFeatures_AskedForWithoutTheLegalPack_AreLeftOutOfTheExport()
    {
        var template = await TemplateAsync(Authentic);
        // The template override and the gates both ask for numbering and full-resolution
        // attachments; without a licence the service ignores both requests.
        template["batesNumbering"] = true;
        template["footerCenter"] = "{BatesNumber}";
        template["includeFullResAttachments"] = true;
        var gates = new { BatesNumberingEnabled = true, FullResAttachmentBundleEnabled = true };

        var (exportId, _) = await StartAsync(await ChatIdAsync("Bob Brown"),
            new { OutputMode = ExportOutputMode.ChatBundle, TemplateOverride = template, Gates = gates });

        using var zip = await ArtifactZipAsync(exportId);
        // Full-resolution attachments would have been bundled under media/, so no entry may start
        // with that prefix.
        Assert.DoesNotContain(zip.Entries, e => e.FullName.StartsWith("media/"));
        using var pdf = PdfDocument.Open(Read(zip.GetEntry("Authentic.pdf")!));
        Assert.DoesNotContain("SMG-000001", pdf.GetPage(1).Text);
        Assert.DoesNotContain("{BatesNumber}", pdf.GetPage(1).Text); // no stamp: the token renders as nothing
    }

    [Fact]
    public async Task RedactionView_HidesItsSpansInThePdf_AndRecordsTheExportOnTheView()
    {
        var alice = await ChatIdAsync("Alice Anders");
        var view = (await PostAsync("/api/redaction/views/ensure-default", new { ChatId = alice })).GetProperty("view");
        var viewId = view.GetProperty("viewId").GetString();
        // Start 6, Length 5 covers "Alice" in "Hello Alice here" (H=0 … space=5, A=6 through
        // e=10), so the PDF shows five X's in its place.
        await PostAsync("/api/redaction/marks/add-span", new { ViewId = viewId, MessageId = "M1", Start = 6, Length = 5 });

        var (exportId, _) = await StartAsync(alice, new { ViewId = viewId });

        var text = PdfText(await service.Client.GetByteArrayAsync($"/api/export/artifact/{exportId}"));
        Assert.DoesNotContain("Hello Alice here", text);
        Assert.Contains("Hello XXXXX here", text);
        var views = await PostAsync("/api/redaction/views/list", new { ChatId = alice });
        // A non-null lastExportedAt on the same view shows that the export recorded itself on the
        // view.
        Assert.Contains(views.GetProperty("views").EnumerateArray(),
            v => v.GetProperty("viewId").GetString() == viewId && v.GetProperty("lastExportedAt").ValueKind != JsonValueKind.Null);
    }

    [Fact]
    public async Task Cancel_StopsARunningExport_WhichThenReportsCancelled_LeavesNoFilesAndServesNothing()
    {
        var exports = ExportsFolder();
        var body = Body(await ChatIdAsync("Alice Anders"));
        // An export of the fixture takes tens of milliseconds: a cancel that lands once it has finished is tried again.
        for (var attempt = 1; ; attempt++)
        {
            // The folders already present are snapshotted so that the new job's folder is the only
            // one missing from the set.
            var before = Directory.Exists(exports) ? Directory.GetDirectories(exports).ToHashSet() : [];
            // The start request is deliberately not awaited, so the cancel can be sent while the
            // job is still running.
            var start = service.Client.PostAsJsonAsync("/api/export/start", body);
            // The id is the name of the job's folder, made as the job is registered, before the conversation is read.
            string? made = null;
            // Polls with Task.Yield for up to ten seconds until a folder outside the snapshot
            // appears.
            for (var deadline = DateTime.UtcNow.AddSeconds(10); made is null && DateTime.UtcNow < deadline; await Task.Yield())
                made = Directory.Exists(exports) ? Directory.GetDirectories(exports).FirstOrDefault(d => !before.Contains(d)) : null;
            Assert.NotNull(made);
            // The folder name is the export id.
            var exportId = Path.GetFileName(made);
            await PostAsync("/api/export/cancel", new { ExportId = exportId });
            // A failed start means the cancel interrupted the run; a successful one means the job
            // finished before the cancel arrived.
            var stopped = !(await start).IsSuccessStatusCode;

            var result = await service.Client.PostAsJsonAsync("/api/export/result", new { ExportId = exportId });
            // The result reports Cancelled and the artifact returns 404 in both cases, so even a
            // late cancel withdraws a finished export.
            Assert.Equal("Cancelled", JsonDocument.Parse(await result.Content.ReadAsStringAsync()).RootElement.GetProperty("status").GetString());
            Assert.Equal(HttpStatusCode.NotFound, (await service.Client.GetAsync($"/api/export/artifact/{exportId}")).StatusCode);
            if (stopped)
            {
                // Only an interrupted run is required to have deleted its folder.
                Assert.False(Directory.Exists(made));
                return;
            }
            // After five late cancels the test fails instead of retrying forever.
            Assert.True(attempt < 5, "No cancel landed while the export ran.");
        }
    }

    [Fact]
    public async Task DateFilters_BoundTheMessages_AndAFromDateBeforeTheFreeWindowIsClampedToIt()
    {
        var alice = await ChatIdAsync("Alice Anders");
        // The FilterFrom/FilterTo bounds keep the lunch message and the reply, and drop the first
        // message and the reaction.
        var (window, _) = await StartAsync(alice, new { FilterFrom = BackupFixture.MessageDateUtc(1), FilterTo = BackupFixture.MessageDateUtc(3) });
        var text = PdfText(await service.Client.GetByteArrayAsync($"/api/export/artifact/{window}"));
        Assert.Contains("Hi Alice, lunch tomorrow?", text);
        Assert.Contains("Replying to your typedstream", text);
        Assert.DoesNotContain("Hello Alice here", text);
        Assert.DoesNotContain("Loved", text);

        // A from-date one year back lies before the free tier's 30-day window and is clamped to
        // it. Recent messages therefore appear, while the 200-day-old note stays out.
        var (yearBack, _) = await StartAsync(alice, new { FilterFrom = DateTime.UtcNow.AddYears(-1) });
        text = PdfText(await service.Client.GetByteArrayAsync($"/api/export/artifact/{yearBack}"));
        Assert.Contains("Hello Alice here", text);
        Assert.DoesNotContain("An old note from last year", text);
    }

    [Fact]
    public async Task OutputName_ComesFromTheTemplateName_WithPathSeparatorsReplaced()
    {
        var created = await PostAsync("/api/export/templates/create", new { Name = "Case 12/34", ShowTimestamps = true });
        var templateId = created.GetProperty("template").GetProperty("id").GetString();

        var (exportId, start) = await StartAsync(await ChatIdAsync("Bob Brown"), new { TemplateId = templateId });

        // The "/" in the template name is replaced by "_", so "Case 12/34" becomes "Case
        // 12_34.pdf".
        Assert.Equal("Case 12_34.pdf", start.GetProperty("suggestedFileName").GetString());
        // The file is written under the exports folder, in a subfolder named after the export id.
        Assert.True(File.Exists(Path.Combine(ExportsFolder(), exportId, "Case 12_34.pdf")));
    }

    [Fact]
    public async Task Start_RefusesBadRequests_UnknownChatsAndTemplates_AndLeavesNoJobBehind()
    {
        var bob = await ChatIdAsync("Bob Brown");
        // The folder count taken here is compared after the refusals, to prove no job folder was
        // created.
        var folders = Directory.Exists(ExportsFolder()) ? Directory.GetDirectories(ExportsFolder()).Length : 0;

        await AssertRefusedAsync(HttpStatusCode.BadRequest, "ChatId is required", Body(""));
        await AssertRefusedAsync(HttpStatusCode.BadRequest, "TemplateId is required", Body(bob, new { TemplateId = "" }));
        // This DeviceUdid differs from the device header the shared client sends, so the body and
        // header disagree.
        await AssertRefusedAsync(HttpStatusCode.BadRequest, "does not match the X-Device-Udid", Body(bob, new { DeviceUdid = "00008110-0000000000000001" }));
        // A malformed id is a 400, while the well-formed but unknown GUID below is a 409.
        await AssertRefusedAsync(HttpStatusCode.BadRequest, "not a valid template id", Body(bob, new { TemplateId = "legal" }));
        await AssertRefusedAsync(HttpStatusCode.Conflict, "not found", Body(bob, new { TemplateId = Guid.NewGuid().ToString() }));
        await AssertRefusedAsync(HttpStatusCode.Conflict, "Chat 'no-such-chat' not found", Body("no-such-chat"));
        Assert.Equal(folders, Directory.Exists(ExportsFolder()) ? Directory.GetDirectories(ExportsFolder()).Length : 0);

        // This client carries the token but no device header, so a start request is refused with
        // 400.
        using var noHeader = service.Host.CreateClient(ServiceHostFactory.TestToken);
        Assert.Equal(HttpStatusCode.BadRequest, (await noHeader.PostAsJsonAsync("/api/export/start", Body(bob))).StatusCode);

        Assert.Equal(HttpStatusCode.NotFound, (await service.Client.PostAsJsonAsync("/api/export/result", new { ExportId = "no-such-export" })).StatusCode);
        // An empty export id is a bad request (400), whereas a well-formed unknown id is not found
        // (404).
        Assert.Equal(HttpStatusCode.BadRequest, (await service.Client.PostAsJsonAsync("/api/export/result", new { ExportId = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await service.Client.GetAsync("/api/export/artifact/no-such-export")).StatusCode);
    }

    [Fact]
    public async Task BatchExport_IsRefusedWithoutTheEntitlement_AfterItsRequestIsValidated()
    {
        var chats = new[] { await ChatIdAsync("Alice Anders"), await ChatIdAsync("Bob Brown") };
        object Batch(string[] ids) => new { DeviceUdid = service.Udid, ChatIds = ids, TemplateId = Authentic, BatchMode = BatchOutputMode.CombinedPdf, Gates = new { } };
        var folders = Directory.Exists(ExportsFolder()) ? Directory.GetDirectories(ExportsFolder()).Length : 0;

        // An empty chat list fails validation with 400 before entitlement is checked. Only a valid
        // request reaches the 409 entitlement refusal.
        var empty = await service.Client.PostAsJsonAsync("/api/export/start-batch", Batch([]));
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        var refused = await service.Client.PostAsJsonAsync("/api/export/start-batch", Batch(chats));
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        Assert.Contains("Batch export requires", await refused.Content.ReadAsStringAsync());
        Assert.Equal(folders, Directory.Exists(ExportsFolder()) ? Directory.GetDirectories(ExportsFolder()).Length : 0);
    }

    [Fact]
    public async Task Preview_RendersPagesAsPng_WithLinkHotspots_AndServesTheSameRenderAgainFromItsCache()
    {
        var body = Body(await ChatIdAsync("Bob Brown"));
        var preview = await PostAsync("/api/export/preview", body);
        var previewId = preview.GetProperty("previewId").GetString();
        Assert.Equal(1, preview.GetProperty("pageCount").GetInt32());

        var page = await service.Client.GetAsync($"/api/export/preview-page/{previewId}/0");
        Assert.Equal("image/png", page.Content.Headers.ContentType?.MediaType);
        // Checks a portrait page rendered more than 500 pixels wide.
        using (var png = SkiaSharp.SKBitmap.Decode(await page.Content.ReadAsByteArrayAsync()))
            Assert.True(png.Height > png.Width && png.Width > 500);
        var links = await service.Client.GetFromJsonAsync<JsonElement>($"/api/export/preview-links/{previewId}/0");
        Assert.True(links.GetProperty("success").GetBoolean());
        Assert.Empty(links.GetProperty("hotspots").EnumerateArray()); // media links are a Legal Pack feature

        // Page indexes are zero-based, so index 1 of a one-page preview is out of range.
        Assert.Equal(HttpStatusCode.NotFound, (await service.Client.GetAsync($"/api/export/preview-page/{previewId}/1")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await service.Client.GetAsync($"/api/export/preview-page/{Guid.NewGuid()}/0")).StatusCode);
        // The same body yields the same preview id, showing that the render is served from the
        // cache.
        Assert.Equal(previewId, (await PostAsync("/api/export/preview", body)).GetProperty("previewId").GetString());
    }

    /// <summary>
    /// Joins the configured reports root, "exports" and the device UDID; the null-forgiving
    /// operator assumes Reports is set.
    /// </summary>
    private string ExportsFolder()
        => Path.Combine(service.Host.Services.GetRequiredService<StorageConfiguration>().Reports!, "exports", service.Udid);

    /// <summary>The start body for <paramref name="chatId"/> with the default template as a single PDF; <paramref name="with"/> replaces or adds fields.</summary>
    private Dictionary<string, object?> Body(string chatId, object? with = null)
    {
        // The defaults give a single-PDF export with the default template and no gates requested.
        var body = new Dictionary<string, object?>
        {
            ["DeviceUdid"] = service.Udid, ["ChatId"] = chatId, ["TemplateId"] = Authentic, ["OutputMode"] = ExportOutputMode.SinglePdf, ["Gates"] = new { },
        };
        // Reflects over the public properties of the anonymous object; a same-named property
        // replaces a default (TemplateId = "" overwrites the default id). A null value for with
        // adds nothing.
        foreach (var property in with?.GetType().GetProperties() ?? [])
            body[property.Name] = property.GetValue(with);
        return body;
    }

    private async Task<(string ExportId, JsonElement Body)> StartAsync(string chatId, object? with = null)
    {
        var start = await PostAsync("/api/export/start", Body(chatId, with));
        // The null-forgiving operator assumes every successful start returns an exportId.
        return (start.GetProperty("exportId").GetString()!, start);
    }

    private async Task AssertRefusedAsync(HttpStatusCode status, string message, object body)
    {
        var response = await service.Client.PostAsJsonAsync("/api/export/start", body);
        Assert.Equal(status, response.StatusCode);
        // The message is matched as a substring of the raw response body, so only the distinctive
        // part of the error is needed.
        Assert.Contains(message, await response.Content.ReadAsStringAsync());
    }

    private Task<string> ChatIdAsync(string displayName) => Browse.Browse.ChatIdAsync(service.Client, displayName);

    private async Task<Dictionary<string, object?>> TemplateAsync(string id)
    {
        var list = await PostAsync("/api/export/templates", new { });
        // Single throws unless exactly one template has this id.
        var template = list.GetProperty("templates").EnumerateArray().Single(t => t.GetProperty("id").GetString() == id);
        // Deserializing into a dictionary lets tests set template fields by their JSON names;
        // values that are not overwritten stay as JsonElement.
        return template.Deserialize<Dictionary<string, object?>>()!;
    }

    private async Task<ZipArchive> ArtifactZipAsync(string exportId)
    {
        var response = await service.Client.GetAsync($"/api/export/artifact/{exportId}");
        Assert.Equal("application/zip", response.Content.Headers.ContentType?.MediaType);
        // The whole body is buffered into memory and opened in read mode; the caller disposes the
        // archive.
        return new ZipArchive(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
    }

    private Task<JsonElement> PostAsync(string path, object body) => ExtractionJobTests.PostAsync(service.Client, path, body);

    private static MemoryStream Read(ZipArchiveEntry entry)
    {
        // Copies the entry into a rewound in-memory stream, so PdfPig reads it from position zero
        // independently of the archive's stream.
        var copy = new MemoryStream();
        using (var stream = entry.Open()) stream.CopyTo(copy);
        copy.Position = 0;
        return copy;
    }

    private static string PdfText(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        // Page texts are joined in page order, so IndexOf positions compare correctly across
        // pages.
        return string.Join("\n", document.GetPages().Select(p => p.Text));
    }
}
