/*
 * Tests the browse endpoints of the extracted-service fixture over HTTP: chat and message paging,
 * the search cursor, error and ownership paths, media content types, the rasterizer's pixel cap
 * and the thumbnail cache. All tests share one host and message database through the collection,
 * so expected ids and counts follow the fixture's three chats and its messages M1 to M10. Tests
 * that change that shared state put it back before they end. The video test inserts rows and files
 * and removes them in a finally block. The cache test moves a file away and back.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration;
using WeltaVio.Service.Tests.Extraction;
using WeltaVio.Service.Thumbnails;

namespace WeltaVio.Service.Tests.Browse;

/// <summary>The paging, sort, filter, window, content-type and thumbnail-cache rules the browse jobs rest on, and their error paths.</summary>
[Collection(ExtractedServiceCollection.Name)]
public sealed class BrowseRuleTests(ExtractedServiceFixture service)
{
    /// <summary>
    /// Most requests use the fixture's client; the error-path test builds its own clients to vary
    /// which device the caller names.
    /// </summary>
    private HttpClient Client => service.Client;

    [Fact]
    public async Task ChatPaging_EachSortsKeysetCursorWalksEveryChatOnce_AndTheCountFollowsTheFilter()
    {
        // Walks the chat list one chat per page in the given sort, feeding the returned chat back
        // as the keyset cursor until hasMore turns false, so the names list shows each chat once
        // and in sort order.
        async Task<List<string>> WalkAsync(int sortBy)
        {
            var names = new List<string>();
            // The first request carries no cursor; every later one is rebuilt from the chat just
            // returned.
            object request = new { PageSize = 1, SortBy = sortBy };
            for (var hasMore = true; hasMore;)
            {
                var page = await Browse.OkAsync(Client, "/api/chats", request);
                // With PageSize 1 each page must hold exactly one chat, so a page that skipped or
                // repeated a row would fail here or in the order check.
                var chat = Assert.Single(page.GetProperty("chats").EnumerateArray());
                names.Add(chat.GetProperty("displayName").GetString()!);
                hasMore = page.GetProperty("hasMore").GetBoolean();
                // The chat id and last message date go into every cursor, while AfterName is set
                // only for sort 1, whose order follows the display name.
                request = new
                {
                    PageSize = 1, SortBy = sortBy, AfterChatId = chat.GetProperty("chatId").GetString(),
                    AfterName = sortBy == 1 ? chat.GetProperty("displayName").GetString() : null,
                    BeforeDate = chat.GetProperty("lastMessageDate").GetDateTime(),
                };
            }
            return names;
        }

        // Sort 0 gives the order the fixture's data yields, and sort 1 gives the names in
        // ascending order.
        Assert.Equal(["Weekend plans", "Bob Brown", "Alice Anders"], await WalkAsync(sortBy: 0));
        Assert.Equal(["Alice Anders", "Bob Brown", "Weekend plans"], await WalkAsync(sortBy: 1));
        // Offset paging still works beside the cursor: PageIndex 2 at PageSize 1 is the third chat
        // of the default sort, and pageCount is 3 chats / 1 per page = 3.
        var offsetPage = await Browse.OkAsync(Client, "/api/chats", new { PageSize = 1, PageIndex = 2 });
        Assert.Equal(["Alice Anders"], Browse.Ids(offsetPage.GetProperty("chats"), "displayName"));
        Assert.Equal(3, offsetPage.GetProperty("pageCount").GetInt32());

        // SearchScope 0 matches names and participant identifiers, 1 also message text.
        foreach (var (filter, scope, expected) in new[]
                 {
                     ("bob@", 0, new[] { "Weekend plans", "Bob Brown" }),
                     ("lunch", 0, Array.Empty<string>()),
                     ("lunch", 1, new[] { "Alice Anders" }),
                 })
        {
            // totalCount must equal the filtered result length, not the number of all chats;
            // "lunch" at scope 0 finds nothing because only message text contains it.
            var found = await Browse.OkAsync(Client, "/api/chats", new { SearchFilter = filter, SearchScope = scope });
            Assert.Equal(expected, Browse.Ids(found.GetProperty("chats"), "displayName"));
            Assert.Equal(expected.Length, found.GetProperty("totalCount").GetInt32());
        }
    }

    [Fact]
    public async Task RepositoryChatPaging_AlphabeticPageContinuesAfterTheLastName()
    {
        // The repository is called directly, so the test sets the device context on the accessor
        // of a fresh scope, pointing at the fixture's database, before resolving the repository
        // from that same scope.
        using var scope = service.Host.Services.CreateScope();
        var device = Device.FromUdid(service.Udid);
        device.DatabasePath = service.DatabasePath;
        scope.ServiceProvider.GetRequiredService<IDeviceContextAccessor>().Current = new DeviceContext { Device = device, Options = new BackupOptions() };
        var chats = scope.ServiceProvider.GetRequiredService<IChatRepository>();

        // First alphabetic page of one chat; its display name and last message date become the
        // keyset for the next call.
        var (first, _) = await chats.GetPagedAsync(service.Udid, 1, sortOrder: "Alphabetic");
        var last = Assert.Single(first);
        // Passing afterName makes the second page start after the first name, and hasMore is true
        // because a third chat is still left.
        var (second, hasMore) = await chats.GetPagedAsync(service.Udid, 1, last.LastMessageDate, "Alphabetic", afterName: last.DisplayName);
        Assert.Equal(("Alice Anders", "Bob Brown", true), (last.DisplayName, Assert.Single(second).DisplayName, hasMore));
    }

    [Fact]
    public async Task MessagePaging_ByIndexFromTheEndAndToAScrollTarget_AndAClientHintCannotWidenTheWindow()
    {
        // The chat's visible messages are M1 to M5, so PageSize 2 makes three pages: M1 M2, M3 M4
        // and M5.
        var alice = await Browse.ChatIdAsync(Client, "Alice Anders");
        async Task<(string Ids, int Index, int Count)> PageAsync(object request)
        {
            var page = await Browse.OkAsync(Client, "/api/messages", request);
            return (string.Join(" ", Browse.Ids(page.GetProperty("messages"))), page.GetProperty("pageIndex").GetInt32(), page.GetProperty("pageCount").GetInt32());
        }

        // PageIndex counts from zero, so index 1 is the middle page.
        Assert.Equal(("M3 M4", 1, 3), await PageAsync(new { ChatId = alice, PageSize = 2, PageIndex = 1 }));
        // PageIndex -1 resolves to the last page, which is reported with its real index 2.
        Assert.Equal(("M5", 2, 3), await PageAsync(new { ChatId = alice, PageSize = 2, PageIndex = -1 }));
        // ScrollToMessageId takes precedence over PageIndex -1 and serves the page holding M3,
        // index 1.
        Assert.Equal(("M3 M4", 1, 3), await PageAsync(new { ChatId = alice, PageSize = 2, PageIndex = -1, ScrollToMessageId = "M3" }));
        // The hidden message is no scroll target: the last page is served.
        Assert.Equal(("M5", 2, 3), await PageAsync(new { ChatId = alice, PageSize = 2, PageIndex = -1, ScrollToMessageId = "M10" }));
        // With no PageSize, a start date five years back returns all five visible messages in a
        // single page.
        Assert.Equal(("M1 M2 M3 M4 M5", 0, 1), await PageAsync(new { ChatId = alice, Filter = new { StartDate = DateTime.UtcNow.AddYears(-5) } }));
        // SearchText narrows the page to the two matching messages, so only one page remains.
        Assert.Equal(("M2 M5", 0, 1), await PageAsync(new { ChatId = alice, Filter = new { SearchText = "lunch" } }));

        // A cutoff ten days back lies inside the window, so it is echoed as the effective window
        // start within a second, and one message is older than it.
        var hint = DateTime.UtcNow.AddDays(-10);
        var narrowed = await Browse.OkAsync(Client, "/api/messages/count-older", new { ChatId = alice, Cutoff = hint });
        Assert.Equal(hint, narrowed.GetProperty("effectiveWindowStart").GetDateTime().ToUniversalTime(), TimeSpan.FromSeconds(1));
        Assert.Equal(1, narrowed.GetProperty("count").GetInt32());

        // A page size of zero and one of 3001 both get 400 with VALIDATION_FAILED.
        foreach (var size in new[] { 0, 3001 })
        {
            var (status, body) = await Browse.PostAsync(Client, "/api/messages", new { ChatId = alice, PageSize = size });
            Assert.Equal((HttpStatusCode.BadRequest, "VALIDATION_FAILED"), (status, body.GetProperty("errorCode").GetString()));
        }
    }

    [Fact]
    public async Task SearchCursor_ContinuesWithTheNextOlderMatch_UntilNoneIsLeft()
    {
        // Each search page returns nextCursor and nextCursorDate; sending both back as AfterId and
        // AfterDate continues the walk, and results come newest first: M8, M2, M1.
        var seen = new List<string>();
        object request = new { Query = "Alice", PageSize = 1 };
        for (var hasMore = true; hasMore;)
        {
            var page = await Browse.OkAsync(Client, "/api/messages/search", request);
            seen.AddRange(Browse.Ids(page.GetProperty("results")));
            hasMore = page.GetProperty("hasMore").GetBoolean();
            request = new { Query = "Alice", PageSize = 1, AfterId = page.GetProperty("nextCursor").GetString(), AfterDate = page.GetProperty("nextCursorDate").GetString() };
        }

        // Full history: the search also reaches the message outside the free window.
        Assert.Equal(["M8", "M2", "M1"], seen);
        // "note" matches only M10, the message the chat page never serves.
        Assert.Equal(["M10"], Browse.Ids((await Browse.OkAsync(Client, "/api/messages/search", new { Query = "note" })).GetProperty("results")));
        // A query of only whitespace is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Browse.PostAsync(Client, "/api/messages/search", new { Query = " " })).Status);
    }

    [Fact]
    public async Task ErrorPaths_UnknownChatAndAttachment_AndADeviceTheCallerDoesNotOwn()
    {
        // An unknown chat gets 404 with NOT_FOUND when asked for by id, but an empty 200 list when
        // its messages are requested.
        var (status, body) = await Browse.PostAsync(Client, "/api/chats/by-id", new { ChatId = "no-such-chat" });
        Assert.Equal((HttpStatusCode.NotFound, "NOT_FOUND"), (status, body.GetProperty("errorCode").GetString()));
        Assert.Empty((await Browse.OkAsync(Client, "/api/messages", new { ChatId = "no-such-chat" })).GetProperty("messages").EnumerateArray());

        // Each of the three attachment routes answers 404 for an id with no row.
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("/api/media/attachment/no-such-attachment")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("/api/media/thumbnail/no-such-attachment")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Browse.PostAsync(Client, "/api/messages/attachments/thumbnail", new { AttachmentId = "no-such-attachment" })).Status);

        // The second client keeps the test token but names a device not registered to the caller.
        // Both the chat list and an attachment that exists (M6's) answer 403.
        using var other = service.Host.CreateClient(ServiceHostFactory.TestToken);
        other.DefaultRequestHeaders.Add("X-Device-Udid", "00008110-00000000DEADBEEF");
        (status, body) = await Browse.PostAsync(other, "/api/chats", new { });
        Assert.Equal((HttpStatusCode.Forbidden, "ACCESS_DENIED"), (status, body.GetProperty("errorCode").GetString()));
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync($"/api/media/attachment/{await Browse.AttachmentIdAsync(Client, "M6")}")).StatusCode);

        // A client that names no device gets 400, and so does a udid query value holding a path
        // segment.
        using var bare = service.Host.CreateClient(ServiceHostFactory.TestToken);
        Assert.Equal(HttpStatusCode.BadRequest, (await Browse.PostAsync(bare, "/api/messages", new { ChatId = "x" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await bare.GetAsync("/api/media/attachment/x?udid=..%2Fetc")).StatusCode);
    }

    [Fact]
    public async Task VideoAndHeic_VideoThumbnailThroughFfmpeg_HeicFailsAloneInTheBatch_AndContentTypesPerClient()
    {
        // Writes a short file headed as HEIC that the thumbnailer fails to decode, and, if ffmpeg
        // is on hand, a small video; both become attachments of M6.
        var folder = Directory.CreateTempSubdirectory("weltavio-media-").FullName;
        var heic = Path.Combine(folder, "photo.heic");
        File.WriteAllBytes(heic, [0, 0, 0, 0x18, .."ftypheic"u8, 0, 0, 0, 0, .."mif1heic"u8]);
        var video = Path.Combine(folder, "clip.mov");
        var hasFfmpeg = MakeVideo(video);
        // The values bind in order to $a, $b and $c, the names Execute gives its parameters.
        Execute("INSERT INTO Attachments (AttachmentId, MessageId, FilePath, FileName, MimeType, CreatedAt, UpdatedAt) VALUES " +
                "('T-HEIC', 'M6', $a, 'photo.heic', 'image/heic', $c, $c), ('T-VIDEO', 'M6', $b, 'clip.mov', 'video/quicktime', $c, $c)",
                heic, video, DateTime.UtcNow.ToString("O"));
        try
        {
            // One bad item fails alone: the HEIC item reports DecodeFailed while M6's own
            // attachment in the same batch still comes back Ready.
            var batch = await Browse.OkAsync(Client, "/api/thumbnails/get-batch", new
            {
                Items = new[] { Browse.Item("T-HEIC", size: 64), Browse.Item(await Browse.AttachmentIdAsync(Client, "M6"), size: 64) },
            });
            Assert.Equal(["DecodeFailed", "Ready"], Browse.Ids(batch.GetProperty("results"), "status"));

            // Returns the status code with the response's media type, so one assertion covers
            // both.
            async Task<(HttpStatusCode, string?)> GetAsync(string path)
            {
                var response = await Client.GetAsync(path);
                return (response.StatusCode, response.Content.Headers.ContentType?.MediaType);
            }
            // With no client given, the declared type is served as is; the webapp client gets 415
            // with a JSON body, and a HEIC thumbnail is 404.
            Assert.Equal((HttpStatusCode.OK, "image/heic"), await GetAsync("/api/media/attachment/T-HEIC"));
            Assert.Equal((HttpStatusCode.UnsupportedMediaType, "application/json"), await GetAsync("/api/media/attachment/T-HEIC?client=webapp"));
            Assert.Equal((HttpStatusCode.NotFound, "application/json"), await GetAsync("/api/media/thumbnail/T-HEIC"));
            // Without ffmpeg the test ends here and passes; the finally block still cleans up.
            if (!hasFfmpeg)
                return;
            Assert.Equal((HttpStatusCode.OK, "video/quicktime"), await GetAsync("/api/media/attachment/T-VIDEO"));
            // For the webapp client the QuickTime attachment is served as video/mp4.
            Assert.Equal((HttpStatusCode.OK, "video/mp4"), await GetAsync("/api/media/attachment/T-VIDEO?client=webapp"));
            // A video-kind thumbnail extracts a frame: the 160x120 source comes back as a 400x300
            // JPEG, keeping its 4:3 shape.
            var frame = await Browse.OkAsync(Client, "/api/thumbnails/get-batch", new { Items = new[] { Browse.Item("T-VIDEO", kind: "video") } });
            using var codec = Browse.Decode(frame.GetProperty("results")[0].GetProperty("filePath").GetString()!);
            Assert.Equal((SkiaSharp.SKEncodedImageFormat.Jpeg, 400, 300), (codec.EncodedFormat, codec.Info.Width, codec.Info.Height));
        }
        finally
        {
            // Rows and files are removed even on failure, so the shared fixture stays as other
            // tests expect.
            Execute("DELETE FROM Attachments WHERE AttachmentId IN ('T-HEIC', 'T-VIDEO')");
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void ContentTypes_DeclaredTypeWins_ElseTheExtension_AndScriptCapableTypesAreRejected()
    {
        // A declared type wins over the file name, after case folding and dropping parameters.
        Assert.Equal("image/jpeg", MediaContentTypes.Resolve("IMAGE/JPEG; q=1", "x.png"));
        // application/octet-stream counts as no declared type, so the .png extension decides.
        Assert.Equal("image/png", MediaContentTypes.Resolve("application/octet-stream", "x.png"));
        // An incomplete declared type such as "image/" also falls back to the extension, which is
        // matched regardless of case.
        Assert.Equal("image/heic", MediaContentTypes.Resolve("image/", "IMG_1.HEIC"));
        // With no declared type and an unknown extension, the generic binary type is the result.
        Assert.Equal("application/octet-stream", MediaContentTypes.Resolve(null, "notes.unknownext"));
        // The webapp variant maps the image/jpg alias to image/jpeg.
        Assert.Equal("image/jpeg", MediaContentTypes.ResolveForWebApp("image/jpg", null));
        // The type an .svg name resolves to is flagged by IsInertReject, while image/png is not.
        Assert.True(MediaContentTypes.IsInertReject(MediaContentTypes.Resolve(null, "x.svg")));
        Assert.False(MediaContentTypes.IsInertReject("image/png"));
    }

    [Fact]
    public void Rasterizer_RefusesAFrameWhoseHeaderDeclaresMorePixelsThanItsCap_BeforeDecodingIt()
    {
        // A real 16x16 JPEG first proves the rasterizer accepts a valid frame.
        using var small = new SKBitmap(16, 16);
        var jpeg = small.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
        Assert.NotNull(WicImageRasterizer.RasterizeToPng(jpeg, 8));

        // The start-of-frame header now declares 16384 x 8193, past the 128 M pixel cap, in a file of a few hundred bytes.
        var sof = Enumerable.Range(0, jpeg.Length - 1).First(i => jpeg[i] == 0xFF && jpeg[i + 1] == 0xC0);
        // In that header, the frame height and width start five bytes past the marker. Overwriting
        // them in place changes only the declared size, leaving a file of the same tiny length.
        new byte[] { 0x20, 0x01, 0x40, 0x00 }.CopyTo(jpeg, sof + 5);
        // A null result shows the frame is refused from its header alone.
        Assert.Null(WicImageRasterizer.RasterizeToPng(jpeg, 40));
    }

    [Fact]
    public async Task ThumbnailCache_KeyedBySizeAndFormat_FailuresCachedNegatively_AndTheDiskCapEvictsTheOldestFirst()
    {
        var jpegId = await Browse.AttachmentIdAsync(Client, "M6");
        // Sends the given items to the batch thumbnail route and returns its results array.
        async Task<JsonElement> BatchAsync(params object[] items)
            => (await Browse.OkAsync(Client, "/api/thumbnails/get-batch", new { Items = items })).GetProperty("results");
        // Reads the hit and miss counters kept for attachment thumbnails.
        async Task<JsonElement> AttachmentMetricsAsync()
            => (await Browse.OkAsync(Client, "/api/thumbnails/diagnostics", new { })).GetProperty("byKey").GetProperty("attachment");

        // The same attachment at size 40 in the default format, at size 40 as PNG and at size 24
        // gives three different files, so size and format are part of the key.
        var first = await BatchAsync(Browse.Item(jpegId, size: 40), Browse.Item(jpegId, "Png", 40), Browse.Item(jpegId, size: 24));
        var paths = Browse.Ids(first, "filePath").ToArray();
        Assert.Equal(3, paths.Distinct().Count());
        var hits = (await AttachmentMetricsAsync()).GetProperty("hits").GetInt64();
        // Asking again for size 40 returns the cached path and adds exactly one hit.
        Assert.Equal(paths[0], (await BatchAsync(Browse.Item(jpegId, size: 40)))[0].GetProperty("filePath").GetString());
        Assert.Equal(hits + 1, (await AttachmentMetricsAsync()).GetProperty("hits").GetInt64());

        // A key that failed while its file was missing is answered from its sentinel (no second miss) until the wipe.
        var png = (await Browse.OkAsync(Client, "/api/messages/attachments", new { MessageId = "M9" })).GetProperty("attachments")[0];
        var (file, failing) = (png.GetProperty("filePath").GetString()!, Browse.Item(png.GetProperty("attachmentId").GetString()!, size: 40));
        // The source file is moved away so the next request fails, then moved back.
        File.Move(file, file + ".away");
        await BatchAsync(failing);
        File.Move(file + ".away", file);
        var misses = (await AttachmentMetricsAsync()).GetProperty("misses").GetInt64();
        // Although the file is back, the key still reports DecodeFailed and the miss count is
        // unchanged, so the failure is answered from its stored sentinel.
        Assert.Equal("DecodeFailed", (await BatchAsync(failing))[0].GetProperty("status").GetString());
        Assert.Equal(misses, (await AttachmentMetricsAsync()).GetProperty("misses").GetInt64());

        // The cap sweep deletes the least recently touched files until 90 % of the cap is left.
        var thumbnails = service.Host.Services.GetRequiredService<IThumbnailService>();
        // A cap of zero deletes every cached file, leaving zero bytes on disk; this wipe also
        // drops the sentinel.
        await thumbnails.EvictAsync(new EvictionPolicy.EnforceDiskCap(0));
        Assert.Equal(0, (await Browse.OkAsync(Client, "/api/thumbnails/diagnostics", new { })).GetProperty("totalDiskBytes").GetInt64());
        first = await BatchAsync(Browse.Item(jpegId, size: 40), Browse.Item(jpegId, size: 24));
        paths = Browse.Ids(first, "filePath").ToArray();
        // Backdating the first file makes it the least recently touched.
        File.SetLastWriteTimeUtc(paths[0], DateTime.UtcNow.AddMinutes(-10));
        // The cap is the second file's size / 0.9, plus one. For a 900-byte file the cap is 1001,
        // and 90 % of it is 900.9, so deleting only the older file is enough.
        await thumbnails.EvictAsync(new EvictionPolicy.EnforceDiskCap((long)(new FileInfo(paths[1]).Length / 0.9) + 1));
        Assert.Equal([false, true], paths.Select(File.Exists));
        // After the wipe the key decodes again from the restored file.
        Assert.Equal("Ready", (await BatchAsync(failing))[0].GetProperty("status").GetString());
    }

    /// <summary>
    /// Makes a two-second 160x120 clip in MP4 form at the given path and reports whether ffmpeg
    /// produced it. A missing executable makes Process.Start throw Win32Exception, and the test
    /// then skips its video steps.
    /// </summary>
    private static bool MakeVideo(string path)
    {
        try
        {
            using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
                ["-loglevel", "error", "-y", "-f", "lavfi", "-i", "color=c=blue:s=160x120:d=2", "-pix_fmt", "yuv420p", "-f", "mp4", path]))!;
            ffmpeg.WaitForExit();
            return ffmpeg.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs one statement against the fixture database on a non-pooled connection, so no handle
    /// stays open afterwards. Values bind in order as $a, $b and so on.
    /// </summary>
    private void Execute(string sql, params object[] values)
    {
        using var connection = new SqliteConnection($"Data Source={service.DatabasePath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue("$" + (char)('a' + i), values[i]);
        command.ExecuteNonQuery();
    }
}
