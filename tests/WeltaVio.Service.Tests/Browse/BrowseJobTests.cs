/*
 * Runs end-to-end JSON calls against a service host whose fixture has already extracted a backup,
 * checking chat listing, threads, search, attachment streaming, thumbnail jobs and cache wiping.
 * Browse wraps the common request steps: PostAsync returns the raw status and body, OkAsync also
 * requires HTTP 200 with success set to true, and ChatIdAsync and AttachmentIdAsync resolve ids
 * from display names and message ids. Every test in the class goes through one shared fixture, so
 * files such as cached thumbnails outlive a single test; the prewarm and wipe checks therefore
 * delete or create files themselves before checking them. Expected ids, names and dates come from
 * the backup fixture.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using WeltaVio.Core.Entitlements;
using WeltaVio.Service.Tests.Extraction;
using WeltaVio.TestSupport;

namespace WeltaVio.Service.Tests.Browse;

/// <summary>JSON calls on a service host (the extracted one: full token, X-Device-Udid of the fixture device).</summary>
internal static class Browse
{
    /// <summary>
    /// Posts the body as JSON and returns the status with the parsed root element. An empty
    /// response body yields a default JsonElement instead of a parse error.
    /// </summary>
    public static async Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(HttpClient client, string path, object body)
    {
        var response = await client.PostAsJsonAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement);
    }

    /// <summary>
    /// The &amp;&amp; stops before GetProperty when the status isn't 200, so a failed call reaches
    /// the assert with its path, status and body in the message.
    /// </summary>
    public static async Task<JsonElement> OkAsync(HttpClient client, string path, object body)
    {
        var (status, json) = await PostAsync(client, path, body);
        Assert.True(status == HttpStatusCode.OK && json.GetProperty("success").GetBoolean(), $"{path}: {status} {json}");
        return json;
    }

    /// <summary>
    /// Single throws unless exactly one chat has this display name.
    /// </summary>
    public static async Task<string> ChatIdAsync(HttpClient client, string displayName)
    {
        var chats = (await OkAsync(client, "/api/chats", new { })).GetProperty("chats").EnumerateArray();
        // The chat id is read from the one match.
        return chats.Single(c => c.GetProperty("displayName").GetString() == displayName).GetProperty("chatId").GetString()!;
    }

    /// <summary>
    /// Takes the first attachment listed for the message; a message with none makes the indexer
    /// throw.
    /// </summary>
    public static async Task<string> AttachmentIdAsync(HttpClient client, string messageGuid)
    {
        var list = await OkAsync(client, "/api/messages/attachments", new { MessageId = messageGuid });
        // Only the first attachment's id is returned, even if the message has more.
        return list.GetProperty("attachments")[0].GetProperty("attachmentId").GetString()!;
    }

    /// <summary>
    /// Reads one string property from each array element, messageId by default, keeping the array's
    /// order.
    /// </summary>
    public static IEnumerable<string> Ids(JsonElement array, string property = "messageId")
        => array.EnumerateArray().Select(e => e.GetProperty(property).GetString()!);

    /// <summary>
    /// One thumbnail batch item; size is used as both the maximum width and the maximum height.
    /// </summary>
    public static object Item(string attachmentId, string format = "Jpeg", int size = 200, string kind = "attachment")
        => new { AttachmentId = attachmentId, Format = format, MaxWidth = size, MaxHeight = size, Kind = kind };

    /// <summary>
    /// Opens an image file with SkiaSharp, throwing with the path when no codec can read it.
    /// </summary>
    public static SKCodec Decode(string path) => SKCodec.Create(path) ?? throw new InvalidDataException(path);
}

/// <summary>The browse, search, media and thumbnail jobs, one test each, on the service after the fixture's extraction.</summary>
[Collection(ExtractedServiceCollection.Name)]
public sealed class BrowseJobTests(ExtractedServiceFixture service)
{
    /// <summary>
    /// The fixture's client carries the full token and the fixture device's header.
    /// </summary>
    private HttpClient Client => service.Client;

    [Fact]
    public async Task ChatList_ListsTheExtractedChatsNewestFirst_AndByIdAnswersOne()
    {
        var list = await Browse.OkAsync(Client, "/api/chats", new { IncludeMessageTexts = true });

        // Chats come newest first, so Alice Anders, the oldest, is last.
        Assert.Equal(["Weekend plans", "Bob Brown", "Alice Anders"], Browse.Ids(list.GetProperty("chats"), "displayName"));
        Assert.Equal(3, list.GetProperty("totalCount").GetInt32());
        // Index 2 is Alice Anders, given the order asserted above.
        var alice = list.GetProperty("chats")[2];
        Assert.True(alice.GetProperty("hasPhoto").GetBoolean());
        Assert.Equal("Replying to your typedstream", alice.GetProperty("lastMessage").GetString());
        Assert.Equal(5, alice.GetProperty("messageTexts").GetArrayLength());  // M1–M5: M10 is outside the free window

        // The chat id from the list is looked up again through by-id, which must return the same
        // display name.
        var byId = await Browse.OkAsync(Client, "/api/chats/by-id", new { ChatId = alice.GetProperty("chatId").GetString() });
        Assert.Equal("Alice Anders", byId.GetProperty("chat").GetProperty("displayName").GetString());
    }

    [Fact]
    public async Task ThreadPage_CarriesReactionsRepliesAndEdits_AndTheFreeWindowHidesTheOldMessage()
    {
        var alice = await Browse.ChatIdAsync(Client, "Alice Anders");
        var page = await Browse.OkAsync(Client, "/api/messages", new { ChatId = alice, LoadReactionDetails = true });

        var messages = page.GetProperty("messages");
        // M10 belongs to Alice too but is older than the free window, so only M1 to M5 come back.
        Assert.Equal(["M1", "M2", "M3", "M4", "M5"], Browse.Ids(messages));
        // M3's text is taken from the fixture's attributed-only text, so the message content was
        // recovered from the attributed body.
        Assert.Equal(BackupFixture.AttributedOnlyText, messages[2].GetProperty("content").GetString());
        // M2 (index 1) carries a one-heart reaction summary as a JSON string, and its details show
        // the reaction came from M5.
        Assert.Equal("{\"love\":1}", messages[1].GetProperty("reactionSummary").GetString());
        Assert.Equal("M5", messages[1].GetProperty("reactionDetails")[0].GetProperty("guid").GetString());
        // M4 (index 3) is a reply to M3 and carries M3's text as its reply-to content.
        Assert.Equal("M3", messages[3].GetProperty("threadOriginatorGuid").GetString());
        Assert.Equal(BackupFixture.AttributedOnlyText, messages[3].GetProperty("replyToContent").GetString());

        // The window length is read from the host's entitlement service, so the check follows
        // whatever that service returns.
        var days = service.Host.Services.GetRequiredService<IEntitlementService>().MessageWindowDays;
        var windowStart = page.GetProperty("effectiveWindowStart").GetDateTime().ToUniversalTime();
        // The window starts that many days before now; one minute either way absorbs the time
        // between the request and this check.
        Assert.InRange(windowStart, DateTime.UtcNow.AddDays(-days).AddMinutes(-1), DateTime.UtcNow.AddDays(-days).AddMinutes(1));

        var older = await Browse.OkAsync(Client, "/api/messages/count-older", new { ChatId = alice });
        // Exactly one message is hidden, and its date is the fixture's day-9 message date.
        Assert.Equal(1, older.GetProperty("count").GetInt32());
        Assert.Equal(BackupFixture.MessageDateUtc(9), older.GetProperty("oldestHiddenDate").GetDateTime().ToUniversalTime());

        var bob = await Browse.OkAsync(Client, "/api/messages", new { ChatId = await Browse.ChatIdAsync(Client, "Bob Brown") });
        var edited = bob.GetProperty("messages").EnumerateArray().Single(m => m.GetProperty("messageId").GetString() == "M7");
        // M7 in Bob's chat has an edit date one minute after its day-6 send time.
        Assert.Equal(BackupFixture.MessageDateUtc(6).AddMinutes(1), edited.GetProperty("dateEdited").GetDateTime().ToUniversalTime());
    }

    [Fact]
    public async Task Search_FindsPlainAndAttributedBodyWords_PreviewsHiddenMatches_AndFindsContacts()
    {
        var found = await Browse.OkAsync(Client, "/api/messages/search", new { Query = "typedstream" });
        // The search matches both plain text and attributed-body text; results list M4 before M3.
        Assert.Equal(["M4", "M3"], Browse.Ids(found.GetProperty("results")));
        // The snippet wraps the match in <b> tags and keeps the stored capitalisation, although
        // the query was lower case.
        Assert.Equal("<b>Typedstream</b> only body", found.GetProperty("results")[1].GetProperty("highlightSnippet").GetString());

        var alice = await Browse.ChatIdAsync(Client, "Alice Anders");
        var preview = await Browse.OkAsync(Client, "/api/messages/search-older-preview", new { ChatId = alice, SearchTerm = "note" });
        // The older-message preview finds a match outside the free window: M10 is counted and
        // shown although the thread page hides it.
        Assert.Equal(1, preview.GetProperty("totalHiddenCount").GetInt32());
        Assert.Equal(["M10"], Browse.Ids(preview.GetProperty("previews")));

        var contacts = await Browse.OkAsync(Client, "/api/contacts/search", new { Query = "ali" });
        var contact = Assert.Single(contacts.GetProperty("contacts").EnumerateArray());
        // A partial name finds the one matching contact, returned with its phone identifier.
        Assert.Equal("+15550100001", contact.GetProperty("identifier").GetString());
    }

    [Fact]
    public async Task AttachmentBytes_AreListedAndStreamedWithTheirContentType()
    {
        var bob = await Browse.ChatIdAsync(Client, "Bob Brown");
        var forChat = await Browse.OkAsync(Client, "/api/messages/attachments/chat", new { ChatId = bob });
        // Bob's chat has exactly one attachment, the JPEG, and the file is present on disk.
        var jpeg = Assert.Single(forChat.GetProperty("attachments").EnumerateArray());
        Assert.Equal("IMG_0001.jpg", jpeg.GetProperty("fileName").GetString());
        Assert.True(jpeg.GetProperty("isAvailable").GetBoolean());

        var response = await Client.GetAsync($"/api/media/attachment/{jpeg.GetProperty("attachmentId").GetString()}");
        Assert.Equal("image/jpeg", response.Content.Headers.ContentType?.MediaType);
        // The streamed bytes must equal the fixture's original file byte for byte, so nothing is
        // re-encoded on the way.
        var expected = BackupFixture.Files().Single(f => f.RelativePath == BackupFixture.JpegRelativePath).Content;
        Assert.Equal(expected, await response.Content.ReadAsByteArrayAsync());

        // The page's media URLs carry the device in the query instead of the header.
        using var bare = service.Host.CreateClient(ServiceHostFactory.TestToken);
        // The bare client sends only the token; the device comes from the udid query value
        // instead.
        var png = await bare.GetAsync($"/api/media/attachment/{await Browse.AttachmentIdAsync(Client, "M9")}?udid={service.Udid}");
        Assert.Equal("image/png", png.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task ThumbnailBatch_RendersJpegAndPng_OneBadItemFailsAlone_AndPhotosComeFromTheAddressBook()
    {
        var jpegId = await Browse.AttachmentIdAsync(Client, "M6");
        var pngId = await Browse.AttachmentIdAsync(Client, "M9");
        // The middle item names an attachment that doesn't exist; the PNG item asks for PNG output
        // at the default size of 200.
        var batch = await Browse.OkAsync(Client, "/api/thumbnails/get-batch", new
        {
            Items = new[] { Browse.Item(jpegId, size: 32), Browse.Item("no-such-attachment"), Browse.Item(pngId, "Png") },
        });

        var results = batch.GetProperty("results");
        // Results keep the request order, and the bad item fails alone while both neighbours are
        // Ready.
        Assert.Equal(["Ready", "DecodeFailed", "Ready"], Browse.Ids(results, "status"));
        using (var small = Browse.Decode(results[0].GetProperty("filePath").GetString()!))
        {
            // The JPEG was made to fit 32 × 32 and comes out 32 px high.
            Assert.Equal((SKEncodedImageFormat.Jpeg, 32), (small.EncodedFormat, small.Info.Height));
        }
        using (var png = Browse.Decode(results[2].GetProperty("filePath").GetString()!))
        {
            Assert.Equal(SKEncodedImageFormat.Png, png.EncodedFormat);
        }

        var served = await Client.GetAsync($"/api/media/thumbnail/{pngId}");
        // The thumbnail endpoint serves a JPEG even for a PNG attachment.
        Assert.Equal("image/jpeg", served.Content.Headers.ContentType?.MediaType);

        // Prewarm returns at once; the background drain writes the chat's 400 px thumbnails.
        var warmed = Path.Combine(Path.GetDirectoryName(results[0].GetProperty("filePath").GetString())!, $"{jpegId}-400x400.jpg");
        // Deleting the file first means only this run's prewarm can make it exist again.
        File.Delete(warmed);
        await Browse.OkAsync(Client, "/api/thumbnails/prewarm", new { ChatId = await Browse.ChatIdAsync(Client, "Bob Brown") });
        // The poll waits up to 100 × 50 ms, about five seconds, because prewarm returns before the
        // file is written.
        for (var i = 0; i < 100 && !File.Exists(warmed); i++)
            await Task.Delay(50);
        Assert.True(File.Exists(warmed));

        // Alice's photo comes from the address book and is served as a 200 × 200 JPEG.
        var photo = await Client.GetAsync($"/api/media/contact-photo/{await Browse.ChatIdAsync(Client, "Alice Anders")}");
        Assert.Equal(HttpStatusCode.OK, photo.StatusCode);
        using (var avatar = SKCodec.Create(new MemoryStream(await photo.Content.ReadAsByteArrayAsync())))
        {
            Assert.Equal((SKEncodedImageFormat.Jpeg, 200, 200), (avatar.EncodedFormat, avatar.Info.Width, avatar.Info.Height));
        }
        var bobMessages = await Browse.OkAsync(Client, "/api/messages", new { ChatId = await Browse.ChatIdAsync(Client, "Bob Brown") });
        // Bob's first message gives the sender contact id used for the photo lookup.
        var bobContact = bobMessages.GetProperty("messages")[0].GetProperty("senderContactId").GetString();
        var noPhoto = await Client.GetAsync($"/api/media/sender-photo/{bobContact}");
        Assert.Equal(HttpStatusCode.NotFound, noPhoto.StatusCode);
        // A missing photo is still cached privately for one hour, so a client does not ask again
        // for each message.
        Assert.Equal((true, TimeSpan.FromHours(1)), (noPhoto.Headers.CacheControl!.Private, noPhoto.Headers.CacheControl.MaxAge));

        // Link previews are off by default: the decoder fetches nothing and the preview fails as handled.
        var link = await Browse.OkAsync(Client, "/api/thumbnails/link-preview", new { MessageId = "M1", Format = "Jpeg", MaxWidth = 200, MaxHeight = 200 });
        Assert.Equal("DecodeFailed", link.GetProperty("status").GetString());
    }

    [Fact]
    public async Task CacheWipe_WithTheFullToken_EmptiesTheDiskCache_AndTheWebTokenIsRefused()
    {
        // Asks for a new 48 px thumbnail so the disk cache holds a file and records at least one
        // attachment miss before the wipe.
        var thumb = (await Browse.OkAsync(Client, "/api/thumbnails/get-batch", new { Items = new[] { Browse.Item(await Browse.AttachmentIdAsync(Client, "M6"), size: 48) } }))
            .GetProperty("results")[0].GetProperty("filePath").GetString()!;
        var before = await Browse.OkAsync(Client, "/api/thumbnails/diagnostics", new { });
        Assert.True(before.GetProperty("totalDiskBytes").GetInt64() > 0);
        // Attachment lookups have recorded misses, so the diagnostics count is more than zero.
        Assert.True(before.GetProperty("byKey").GetProperty("attachment").GetProperty("misses").GetInt64() > 0);

        using var anonymous = service.Host.CreateClient(token: null);
        // An anonymous POST to /api/session returns a web token, which has fewer rights than the
        // full token.
        var webToken = JsonDocument.Parse(await (await anonymous.PostAsync("/api/session", null)).Content.ReadAsStringAsync()).RootElement.GetProperty("token").GetString();
        using var web = service.Host.CreateClient(webToken);
        // The web token may not wipe the cache: the call returns 403 Forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await web.PostAsJsonAsync("/api/thumbnails/wipe", new { })).StatusCode);
        // The refused call left the thumbnail in place.
        Assert.True(File.Exists(thumb));

        await Browse.OkAsync(Client, "/api/thumbnails/wipe", new { });
        // A wipe with the full token removes the thumbnail file.
        Assert.False(File.Exists(thumb));
        // After the wipe, the diagnostics report zero bytes on disk.
        Assert.Equal(0, (await Browse.OkAsync(Client, "/api/thumbnails/diagnostics", new { })).GetProperty("totalDiskBytes").GetInt64());
    }
}
