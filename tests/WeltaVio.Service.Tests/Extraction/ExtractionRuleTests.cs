/*
 * Each test builds its own device: it writes a copy of the fixture backup under a fresh UDID, with
 * SQL edits applied to the message database. The device is then registered for the current user,
 * extracted through POST /api/extract, and its resulting database is read-only queried with Query.
 * A separate UDID per test keeps databases, attachments roots and reports apart on the one shared
 * host. Two tests bypass HTTP. One resolves IContactRepository in a DI scope whose device context
 * points at a scratch database. The other runs ExtractionValidator on a hand-built one.
 * ExtractNewDeviceAsync calls WriteDevice and then ExtractedServiceFixture.ExtractAsync, which
 * returns once the device is Idle with a new report.
 */
using System.Net;
using System.Net.Http.Json;
using Claunia.PropertyList;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using WeltaVio.Core.Data;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Interfaces.Orchestration;
using WeltaVio.Core.Models;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Extraction;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;
using WeltaVio.Service.Orchestration;
using WeltaVio.Service.Tests.Redaction;
using WeltaVio.TestSupport;
using static WeltaVio.Service.Tests.Redaction.HubEvents;
using static WeltaVio.Service.Tests.Extraction.ExtractionJobTests;

namespace WeltaVio.Service.Tests.Extraction;

/// <summary>
/// The rules extraction rests on, each on its own variant of the fixture backup (BackupFixture with sms.db edits)
/// extracted through POST /api/extract on the service host of <see cref="ServiceHostCollection"/>.
/// </summary>
[Collection(ServiceHostCollection.Name)]
public sealed class ExtractionRuleTests(ServiceHostFactory host)
{
    /// <summary>
    /// Each edit's value array fills $a to $f in order: ROWID, guid, text, handle_id, date and
    /// attributedBody; service and is_from_me are fixed.
    /// </summary>
    private const string InsertMessage =
        "INSERT INTO message (ROWID, guid, text, handle_id, service, date, is_from_me, attributedBody) VALUES ($a, $b, $c, $d, 'iMessage', $e, 0, $f)";

    /// <summary>
    /// Two hours after the fixture's first message, converted by BackupFixture.AppleNanoseconds.
    /// Adding 1, 2, 3 gives the new messages distinct, ordered dates.
    /// </summary>
    private static readonly long Later = BackupFixture.AppleNanoseconds(BackupFixture.FirstMessageUtc.AddHours(2));

    /// <summary>
    /// Resolved from the host on each use; it maps a UDID to that device's backup, database and
    /// attachments paths.
    /// </summary>
    private IDevicePathResolver Paths => host.Services.GetRequiredService<IDevicePathResolver>();

    [Fact]
    public async Task Content_TextWinsOverTheBody_ThenTheTypedstreamDecoder_ThenTheHeuristic_AndAnUndecodableBodyIsReportedUnresolved()
    {
        // A binary property list archive rather than a typedstream; T3 uses it, and its text must
        // still be recovered as 'Keyed archive body'.
        var keyedArchive = BinaryPropertyListWriter.WriteToArray(new NSDictionary
        {
            ["$archiver"] = new NSString("NSKeyedArchiver"),
            ["$objects"] = new NSArray(new NSString("$null"), new NSDictionary { ["NSString"] = new NSString("Keyed archive body") }),
        });
        // A valid typedstream with its last six bytes cut off, so T4's body is the one that cannot
        // be decoded.
        var truncated = Typedstream.AttributedString("cut short")[..^6];
        var (client, udid, _) = await ExtractNewDeviceAsync("00008110-0000000000000C01",
            (InsertMessage, [11, "T1", "Text column wins", 1, Later, Typedstream.AttributedString("Body loses")]),
            (InsertMessage, [12, "T2", "\u0001", 1, Later + 1, Typedstream.AttributedString("Body behind a marker")]),
            (InsertMessage, [13, "T3", null, 2, Later + 2, keyedArchive]),
            (InsertMessage, [14, "T4", null, 2, Later + 3, truncated]),
            ("INSERT INTO message (ROWID, guid, text, handle_id, service, date, is_from_me, associated_message_type) VALUES ($a, $b, $c, $d, 'iMessage', $e, 0, 0)",
                [15, "T5", "Loved the film last night", 1, Later + 4]),
            ("INSERT INTO chat_message_join VALUES (11, 1), (12, 1), (13, 3), (14, 3), (15, 1)", []));

        Assert.Equal("Text column wins", Scalar(udid, "SELECT Content FROM Messages WHERE IosGuid = 'T1'"));
        Assert.Equal("Body behind a marker", Scalar(udid, "SELECT Content FROM Messages WHERE IosGuid = 'T2'"));
        Assert.Equal("Keyed archive body", Scalar(udid, "SELECT Content FROM Messages WHERE IosGuid = 'T3'"));
        // The undecodable body leaves Content NULL instead of failing the extraction, which still
        // reaches Idle.
        Assert.Null(Scalar(udid, "SELECT Content FROM Messages WHERE IosGuid = 'T4'"));
        Assert.Equal(0L, Scalar(udid, "SELECT MessageType FROM Messages WHERE IosGuid = 'T5'")); // Normal: tapback-like text, associated type 0

        // Only the undecodable body leaves an integrity row, and its chat fails the audit; the detail routes lead to it.
        var group = (string)Scalar(udid, "SELECT ChatId FROM Messages WHERE IosGuid = 'T4'")!;
        var chats = (await PostAsync(client, "/api/integrity-report", new { })).GetProperty("report").GetProperty("chats").EnumerateArray();
        // Exactly one chat fails, the one holding T4, even though T3 in the same chat was decoded;
        // chat 1 passes.
        var failed = Assert.Single(chats, c => c.GetProperty("integrityStatus").GetInt32() == (int)IntegrityStatus.Fail);
        Assert.Equal(group, failed.GetProperty("chatId").GetString());
        Assert.Equal(1, failed.GetProperty("unresolvedCount").GetInt32());

        // The detail route for that chat lists only T4, marked 'unresolved', with diagnostic notes
        // that are not empty.
        var detail = Assert.Single((await PostAsync(client, "/api/integrity-report/chat-details", new { ChatId = group })).GetProperty("messages").EnumerateArray());
        Assert.Equal(("T4", "unresolved"), (detail.GetProperty("messageId").GetString(), detail.GetProperty("resolution").GetString()));
        Assert.False(string.IsNullOrEmpty(detail.GetProperty("diagnosticNotes").GetString()));
        // The navigation routes lead back from T4 to its chat, and from the chat to T4 as its
        // first unresolved message.
        Assert.Equal(group, (await PostAsync(client, "/api/integrity-report/chat-for-message", new { MessageId = "T4" })).GetProperty("chatId").GetString());
        Assert.Equal("T4", (await PostAsync(client, "/api/integrity-report/first-unresolved", new { ChatId = group })).GetProperty("messageId").GetString());
        // Scoped to the failing chat, the forensic report has one row naming T4, where the
        // untouched fixture device has none.
        var forensic = await PostAsync(client, "/api/integrity-report/forensic", new { ChatId = group });
        Assert.Equal(1, forensic.GetProperty("rowCount").GetInt32());
        Assert.Contains("T4", forensic.GetProperty("payload").GetString());
    }

    [Fact]
    public async Task Contacts_AHandleMatchesItsAddressBookEntryByNormalisedIdentifier_AndAnUnknownHandleGetsAPlaceholder()
    {
        // Handle 3 is an SMS number missing from the address book, and handle 4 is an e-mail in
        // mixed case. Each has a one-to-one chat (4 and 5) and one message (S1, S2).
        var (_, udid, _) = await ExtractNewDeviceAsync("00008110-0000000000000C02",
            ("INSERT INTO handle VALUES (3, '+15550100009', 'us', 'SMS', '+15550100009', NULL)", []),
            ("INSERT INTO chat VALUES (4, 'SMS;-;+15550100009', '+15550100009', NULL, 'G4', 45, 'SMS', 0), (5, 'iMessage;-;Bob@Example.com', 'Bob@Example.com', NULL, 'G5', 45, 'iMessage', 0)", []),
            ("INSERT INTO handle VALUES (4, 'Bob@Example.com', 'us', 'iMessage', 'Bob@Example.com', NULL)", []),
            ("INSERT INTO chat_handle_join VALUES (4, 3), (5, 4)", []),
            (InsertMessage, [11, "S1", "From a stranger", 3, Later, null]),
            (InsertMessage, [12, "S2", "Bob writes in capitals", 4, Later + 1, null]),
            ("INSERT INTO chat_message_join VALUES (11, 4), (12, 5)", []));

        // "+1 (555) 010-0001" in the address book is the handle "+15550100001"; the e-mail matches whatever its case.
        const string sender = "SELECT c.DisplayName || '/' || c.IsAddressBook FROM Messages m JOIN Contacts c ON c.ContactId = m.SenderContactId WHERE m.IosGuid = ";
        Assert.Equal("Alice Anders/1", Scalar(udid, sender + "'M1'"));
        Assert.Equal("Bob Brown/1", Scalar(udid, sender + "'M6'"));
        Assert.Equal("Bob Brown/1", Scalar(udid, sender + "'S2'"));
        // A one-to-one chat takes its matched contact's name.
        Assert.Equal("Alice Anders", Scalar(udid, "SELECT c.DisplayName FROM Chats c JOIN Messages m ON m.ChatId = c.ChatId WHERE m.IosGuid = 'M1'"));
        // M8's chat is linked to two contacts.
        Assert.Equal(2L, Scalar(udid, "SELECT COUNT(*) FROM Chat_Contact cc JOIN Messages m ON m.ChatId = cc.ChatId WHERE m.IosGuid = 'M8'"));

        // An unknown handle becomes a placeholder contact whose name is the raw identifier and
        // whose IsAddressBook is 0.
        Assert.Equal("+15550100009/0", Scalar(udid, sender + "'S1'"));
        Assert.Equal("+15550100009", Scalar(udid, "SELECT c.DisplayName FROM Chats c JOIN Messages m ON m.ChatId = c.ChatId WHERE m.IosGuid = 'S1'"));
        // The placeholder also owns the ContactIdentifiers row for that number, so the sender and
        // the identifier lookup agree.
        Assert.Equal(Scalar(udid, "SELECT SenderContactId FROM Messages WHERE IosGuid = 'S1'"),
            Scalar(udid, "SELECT ContactId FROM ContactIdentifiers WHERE Identifier = '+15550100009'"));
    }

    [Fact]
    public async Task Contacts_APhoneKnownUnderAnotherContactId_IsStoredAndItsIdentifierFollowsIt()
    {
        // A scratch database under the host's root with the service's own schema; Pooling=False
        // releases the file when the block ends.
        var path = Path.Combine(host.Root, "contacts.db");
        await using (var db = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            await db.OpenAsync();
            await using var setup = db.CreateCommand();
            setup.CommandText = MessageDatabaseConstants.CreateSchemaSQL;
            await setup.ExecuteNonQueryAsync();
        }

        // The device context is set in this scope before the repository is used, so the repository
        // writes to the scratch file instead of a registered device's database.
        using var scope = host.Services.CreateScope();
        var device = Device.FromUdid("u");
        device.DatabasePath = path;
        scope.ServiceProvider.GetRequiredService<IDeviceContextAccessor>().Current = new DeviceContext { Device = device, Options = new BackupOptions() };
        var contacts = scope.ServiceProvider.GetRequiredService<IContactRepository>();
        Contact Alice(string id, string name) => new() { ContactId = id, Identifier = "+15550100001", DisplayName = name, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };

        // Both inserts report one row: the second, with the same phone under ContactId 'new', is
        // stored rather than dropped as a duplicate.
        Assert.Equal(1, await contacts.BulkInsertAsync([Alice("old", "Alice")]));
        // The same phone under a new ContactId, as from a cloned device.
        Assert.Equal(1, await contacts.BulkInsertAsync([Alice("new", "Alice Anders")]));
        // The identifier now points at 'new', and the joined contact carries the new display name.
        Assert.Equal("new/Alice Anders", Query(path, "SELECT c.ContactId || '/' || c.DisplayName FROM ContactIdentifiers ci JOIN Contacts c ON c.ContactId = ci.ContactId WHERE ci.Identifier = '+15550100001'"));
    }

    [Fact]
    public async Task Attachments_InTheManifestAreLinkedIntoTheAttachmentsRoot_AndOneTheManifestLacksGetsNoLocalFile()
    {
        // Attachment 3 has a path the manifest has no entry for, and it is joined to message ROWID
        // 8, which the checks below read as M8.
        var (_, udid, _) = await ExtractNewDeviceAsync("00008110-0000000000000C03",
            ("INSERT INTO attachment VALUES (3, 'AT-3333', '~/Library/SMS/Attachments/cc/12/3333/missing.jpg', 'missing.jpg', 'public.jpeg', 'image/jpeg', 10, 0, 5, NULL)", []),
            ("INSERT INTO message_attachment_join VALUES (3, 8)", []));
        var root = Paths.GetAttachmentsPath(udid);

        // M9's PNG lands directly in the attachments root, not in a subfolder, with its bytes and
        // its 64 by 48 size intact.
        var png = BackupFixture.Files().Single(f => f.RelativePath == BackupFixture.PngRelativePath);
        var linked = (string)Scalar(udid, "SELECT FilePath FROM Attachments WHERE MessageId = 'M9'")!;
        Assert.Equal(root, Path.GetDirectoryName(linked));
        Assert.Equal(png.Content, await File.ReadAllBytesAsync(linked));
        Assert.Equal((64L, 48L), ((long)Scalar(udid, "SELECT Width FROM Attachments WHERE MessageId = 'M9'")!, (long)Scalar(udid, "SELECT Height FROM Attachments WHERE MessageId = 'M9'")!));

        // The unmapped attachment keeps a path outside the root, and no file exists for it.
        var unmapped = (string)Scalar(udid, "SELECT FilePath FROM Attachments WHERE MessageId = 'M8'")!;
        Assert.False(unmapped.StartsWith(root, StringComparison.Ordinal));
        Assert.False(File.Exists(unmapped));
        // Only two files are in the root, so the attachment missing from the manifest added
        // nothing.
        Assert.Equal(2, Directory.GetFiles(root).Length);
    }

    [Fact]
    public async Task SecondExtraction_KeepsEveryRowOnce_ReachesTheHub_AndMarksAMessageGoneFromTheBackupDeleted()
    {
        (string, object?[])[] genmoji =
        [
            ("INSERT INTO message (ROWID, guid, text, handle_id, service, date, is_from_me, associated_message_type, associated_message_guid) VALUES (11, 'G1', 'Reacted with a Genmoji', 1, 'iMessage', $a, 0, 2007, 'p:0/M1')", [Later]),
            ("INSERT INTO chat_message_join VALUES (11, 1)", []),
        ];
        // A reaction of associated type 2007 that targets 'p:0/M1' gives M1 a ReactionSummary
        // string.
        var (client, udid, folder) = await ExtractNewDeviceAsync("00008110-0000000000000C04", genmoji);
        const string emojiSummary = "SELECT ReactionSummary FROM Messages WHERE IosGuid = 'M1'";
        var emojiBefore = Assert.IsType<string>(Scalar(udid, emojiSummary));
        // Four table counts joined into one string, so a single scalar compares them before and
        // after.
        const string counts = "SELECT (SELECT COUNT(*) FROM Chats) || '/' || (SELECT COUNT(*) FROM Contacts) || '/' || (SELECT COUNT(*) FROM Chat_Contact) || '/' || (SELECT COUNT(*) FROM Messages)";
        var before = Scalar(udid, counts);
        // The first report's start time, used to prove that the second extraction wrote a newer
        // report.
        var firstStart = (await PostAsync(client, "/api/extraction-report", new { })).GetProperty("report").GetProperty("startedAt").GetDateTime();

        // Connected before the second extraction so that its progress and state events are
        // captured.
        await using var hub = await HubEvents.ConnectAsync(host, ServiceHostFactory.TestToken, "ExtractionProgress", "StateChange");

        await ExtractedServiceFixture.ExtractAsync(host, client, udid);

        // Extracting again leaves every count and M1's reaction summary unchanged: existing rows
        // are kept, not added a second time.
        Assert.Equal(before, Scalar(udid, counts));
        Assert.Equal(emojiBefore, Scalar(udid, emojiSummary));
        Assert.True((await PostAsync(client, "/api/extraction-report", new { })).GetProperty("report").GetProperty("startedAt").GetDateTime() > firstStart);
        // Waits for a state change to Idle, then keeps only this device's events, since other
        // devices share the hub.
        await hub.WaitAsync("StateChange", e => Has(e, "newState", "Idle"));
        var mine = hub.Received.Where(e => Has(e.Event, "deviceUdid", udid)).ToList();
        Assert.Contains(mine, e => e.Name == "ExtractionProgress");
        Assert.Contains(mine, e => e.Name == "StateChange" && Has(e.Event, "oldState", "Idle"));
        Assert.Contains(mine, e => e.Name == "StateChange" && Has(e.Event, "newState", "Idle"));

        // Rebuilds the fixture files with the same edits plus M8 removed, and overwrites the first
        // file in the backup folder under its FileId's first two characters.
        var sms = BackupFixture.Files([.. genmoji, ("DELETE FROM message WHERE guid = 'M8'", [])]).First();
        await File.WriteAllBytesAsync(Path.Combine(folder, sms.FileId[..2], sms.FileId), sms.Content);
        await ExtractedServiceFixture.ExtractAsync(host, client, udid);

        // M8, now gone from the backup, stays in the database flagged deleted with a 'deleted'
        // audit row, and no other message is flagged.
        Assert.Equal(1L, Scalar(udid, "SELECT IsDeleted FROM Messages WHERE IosGuid = 'M8'"));
        Assert.Equal(0L, Scalar(udid, "SELECT COUNT(*) FROM Messages WHERE IsDeleted = 1 AND IosGuid <> 'M8'"));
        Assert.Equal("deleted", Scalar(udid, "SELECT Operation FROM deletion_audit WHERE MessageId = 'M8'"));
    }

    [Fact]
    public async Task Extract_WithoutABackup_OrWithARequiredFileMissing_AnswersWithTheHandlersError()
    {
        using var client = host.CreateClient(ServiceHostFactory.TestToken);
        // Both devices are registered, but one has its whole backup folder removed and the other
        // loses one file; each is refused with 409 naming no on-disk backup.
        var cases = new[]
        {
            ("00008110-0000000000000C05", (Action<string>)(folder => Directory.Delete(folder, recursive: true)), HttpStatusCode.Conflict),
            ("00008110-0000000000000C06", folder => File.Delete(Path.Combine(folder, "31", "31bb7ba8914766d4ba40d6dfb6113c8b614be442")), HttpStatusCode.Conflict),
        };
        foreach (var (udid, damage, status) in cases)
        {
            // WriteDevice registers the device before the damage, so the refusal concerns the
            // backup and not an unknown device.
            damage(WriteDevice(udid));
            var response = await client.PostAsJsonAsync("/api/extract", new { DeviceUdid = udid });
            Assert.Equal(status, response.StatusCode);
            Assert.Contains("no on-disk backup", await response.Content.ReadAsStringAsync());
        }

        // A UDID that was never registered is answered with NotFound.
        var unknown = await client.PostAsJsonAsync("/api/extract", new { DeviceUdid = "00008110-0000000000000C0F" });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);

        // Without Manifest.db the attachments cannot be mapped: the extraction starts, and ends in Error.
        const string noManifest = "00008110-0000000000000C07";
        // Without Manifest.db the request is still accepted with 200. The loop then polls for up
        // to 20 s until the device reaches Error; starting from Idle makes it run at least once.
        File.Delete(Path.Combine(WriteDevice(noManifest), "Manifest.db"));
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/extract", new { DeviceUdid = noManifest })).StatusCode);
        var states = host.Services.GetRequiredService<IDeviceStateManager>();
        var state = DeviceState.Idle;
        for (var deadline = DateTime.UtcNow.AddSeconds(20); state != DeviceState.Error && DateTime.UtcNow < deadline; await Task.Delay(100))
            state = (await states.GetDeviceStatus(Device.FromUdid(noManifest))).State;
        Assert.Equal(DeviceState.Error, state);
    }

    [Fact]
    public async Task Validation_FailsWhenTheSourceHasChatsAndMessagesButNoneWereExtracted_OrARowLacksItsParent()
    {
        var path = Path.Combine(host.Root, "validate.db");
        await using var db = new SqliteConnection($"Data Source={path};Pooling=False");
        await db.OpenAsync();
        await using (var setup = db.CreateCommand())
        {
            // Foreign keys are off so the ContactIdentifiers row can name a contact that does not
            // exist. The ios_ tables hold one source chat, two messages and one handle, while the
            // extracted tables stay empty.
            setup.CommandText = "PRAGMA foreign_keys = OFF;" + MessageDatabaseConstants.CreateSchemaSQL + """
                CREATE TABLE ios_chat (ROWID INTEGER PRIMARY KEY); CREATE TABLE ios_message (ROWID INTEGER PRIMARY KEY);
                CREATE TABLE ios_handle (ROWID INTEGER PRIMARY KEY, id TEXT);
                INSERT INTO ios_chat VALUES (1); INSERT INTO ios_message VALUES (1), (2); INSERT INTO ios_handle VALUES (1, 'a');
                INSERT INTO ContactIdentifiers (Identifier, ContactId, IdentifierType, DeviceUdid) VALUES ('a', 'no-such-contact', 'phone', 'u');
                """;
            await setup.ExecuteNonQueryAsync();
        }

        // Runs the validator directly on the open connection, with a null logger.
        var result = await new ExtractionValidator(NullLogger<ExtractionValidator>.Instance)
            .ValidateExtractionAsync(Device.FromUdid("u"), db, CancellationToken.None);

        Assert.False(result.IsValid);
        // One source chat against none extracted, and two source messages against none extracted.
        Assert.Equal((1, 0, 2, 0), (result.IosChatsCount, result.ExtractedChatsCount, result.IosMessagesCount, result.ExtractedMessagesCount));
        Assert.Contains("No chats were extracted from 1 source chats", result.Errors);
        Assert.Contains("No messages were extracted from 2 source messages", result.Errors);
        // The orphaned identifier row appears as a foreign key violation in ContactIdentifiers.
        Assert.Contains(result.Errors, e => e.StartsWith("Foreign key violations: 1 row(s) in ContactIdentifiers"));
    }

    /// <summary>Writes the fixture backup (with <paramref name="smsEdits"/>) for <paramref name="udid"/>, registers it for the caller and extracts it.</summary>
    private async Task<(HttpClient Client, string Udid, string Folder)> ExtractNewDeviceAsync(string udid, params (string Sql, object?[] Values)[] smsEdits)
    {
        // The client carries the X-Device-Udid of the new device, so later calls with it address
        // this device.
        var folder = WriteDevice(udid, smsEdits);
        var client = host.CreateClient(ServiceHostFactory.TestToken);
        client.DefaultRequestHeaders.Add("X-Device-Udid", udid);
        await ExtractedServiceFixture.ExtractAsync(host, client, udid);
        return (client, udid, folder);
    }

    private string WriteDevice(string udid, params (string Sql, object?[] Values)[] smsEdits)
    {
        // Registered under the current user's name, as the fixture does for the caller's identity.
        var folder = BackupFixture.WriteBackupFolder(Paths.GetBackupRootPath(), udid, smsEdits);
        BackupFixture.RegisterDevice(Paths.GetDatabaseRootPath(), folder, Environment.UserName, udid);
        return folder;
    }

    private object? Scalar(string udid, string sql) => Query(Paths.GetDatabasePath(udid), sql);

    /// <summary>
    /// Opens a read-only, unpooled connection per call so the file is not held open. DBNull maps to
    /// null for Assert.Null, and SQLite integers come back as long, hence the 1L-style
    /// expectations.
    /// </summary>
    internal static object? Query(string databasePath, string sql)
    {
        using var connection = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly;Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        var value = command.ExecuteScalar();
        return value is DBNull ? null : value;
    }
}
