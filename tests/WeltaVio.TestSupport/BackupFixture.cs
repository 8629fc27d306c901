/*
 * Builds a made-up iOS backup for tests: sms.db, the two address-book databases and two images are
 * produced in memory, and each caller lays them out in its own shape. WriteBackupFolder stores
 * each file under its SHA-1 file ID inside a two-character subfolder and lists the files in
 * Manifest.db. WriteStandInDevice writes the files by domain and path and publishes device.json
 * last, and RegisterDevice adds a backup folder to the service's device registry. Each SQLite
 * database is written to a temporary file by WriteDb and read back as bytes by BuildDb, with rows
 * given as SQL plus positional values bound to $a, $b and so on. Message dates hang off
 * FirstMessageUtc, which is set once per process a few days before first use, and one message is
 * placed OldMessageAgeDays further back.
 */
using System.Security.Cryptography;
using System.Text;
using Claunia.PropertyList;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace WeltaVio.TestSupport;

/// <summary>One file of an iOS backup: its domain, its path in that domain, and its bytes.</summary>
public sealed record BackupFile(string Domain, string RelativePath, byte[] Content)
{
    /// <summary>The name iOS gives the file in a backup folder: SHA-1 of "domain-relativePath".</summary>
    public string FileId => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes($"{Domain}-{RelativePath}"))).ToLowerInvariant();
}

/// <summary>
/// A small hand-made iOS backup: sms.db (three chats, one of them a group; plain, attributedBody-only,
/// reply, reaction and edited messages; a JPEG and a PNG attachment), AddressBook.sqlitedb, AddressBookImages.sqlitedb
/// (Alice's photo) and Manifest.db, laid out the way a device leaves a backup folder. Nothing in it comes from a real phone.
/// </summary>
public static class BackupFixture
{
    public const string Udid = "00008110-0011223344556677";
    public const string DeviceName = "Test iPhone";
    public const string AttributedOnlyText = "Typedstream only body";
    /// <summary>The first version of the edited message M7 (its message_summary_info edit chain holds both versions).</summary>
    public const string EditedOriginalText = "Edited message first text";
    public const string JpegRelativePath = "Library/SMS/Attachments/0a/10/1111-AAAA/IMG_0001.jpg";
    public const string PngRelativePath = "Library/SMS/Attachments/0b/11/2222-BBBB/drawing.png";

    /// <summary>Messages in date order: (guid, chat ROWID, handle ROWID or 0 for me, text).</summary>
    public static readonly (string Guid, int Chat, int Handle, string? Text)[] Messages =
    {
        ("M1", 1, 1, "Hello Alice here"),
        ("M2", 1, 0, "Hi Alice, lunch tomorrow?"),
        ("M3", 1, 1, null),                        // attributedBody only
        ("M4", 1, 0, "Replying to your typedstream"),
        ("M5", 1, 1, "Loved “Hi Alice, lunch tomorrow?”"), // reaction to M2
        ("M6", 2, 2, "Bob sends a photo"),
        ("M7", 2, 0, "Edited message final text"),
        ("M8", 3, 1, "Group hello from Alice"),
        ("M9", 3, 2, "Group reply from Bob with a drawing"),
        ("M10", 1, 1, "An old note from last year"),  // dated OldMessageAgeDays back: outside the free tier's window
    };

    /// <summary>
    /// 200 days is well past the free tier's 90-day window, so M10 falls outside it, while the
    /// other messages lie within the last three days.
    /// </summary>
    public const int OldMessageAgeDays = 200;

    /// <summary>Recent dates (three days ago), so the free tier's 90-day window shows every message but the old one.</summary>
    public static readonly DateTime FirstMessageUtc = DateTime.UtcNow.Date.AddDays(-3).AddHours(9);

    /// <summary>
    /// M10 is dated 200 days back even though it is last in the array; every other message sits 7
    /// minutes after the one before it, so index 8 (M9) lands 56 minutes after the first.
    /// </summary>
    public static DateTime MessageDateUtc(int index) => Messages[index].Guid == "M10"
        ? FirstMessageUtc.AddDays(-OldMessageAgeDays)
        : FirstMessageUtc.AddMinutes(index * 7);

    /// <param name="smsEdits">Statements run on sms.db after its rows are written (parameters $a, $b, ... as in the rows
    /// here), for a test that needs a variant of this backup: another message, a missing row.</param>
    public static IReadOnlyList<BackupFile> Files(IEnumerable<(string Sql, object?[] Values)>? smsEdits = null) => new[]
    {
        new BackupFile("HomeDomain", "Library/SMS/sms.db", SmsDb(smsEdits)),
        new BackupFile("HomeDomain", "Library/AddressBook/AddressBook.sqlitedb", AddressBookDb()),
        new BackupFile("HomeDomain", "Library/AddressBook/AddressBookImages.sqlitedb", AddressBookImagesDb()),
        new BackupFile("MediaDomain", JpegRelativePath, Image(SKEncodedImageFormat.Jpeg, SKColors.SteelBlue)),
        new BackupFile("MediaDomain", PngRelativePath, Image(SKEncodedImageFormat.Png, SKColors.OrangeRed)),
    };

    /// <summary>Writes the backup into <c>backupsRoot/udid</c> (hashed files and Manifest.db) and returns that folder.</summary>
    public static string WriteBackupFolder(string backupsRoot, string udid = Udid, IEnumerable<(string Sql, object?[] Values)>? smsEdits = null)
    {
        var folder = Path.Combine(backupsRoot, udid);
        Directory.CreateDirectory(folder);
        var files = Files(smsEdits);
        foreach (var file in files)
        {
            // Each file goes under folder/xx/fileId, where xx is the first two characters of the
            // lowercase hex SHA-1 ID.
            var path = Path.Combine(folder, file.FileId[..2], file.FileId);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, file.Content);
        }
        // The same files list feeds both the stored files and these rows, so the hashes match;
        // each row carries flags 1 and a null file blob.
        WriteDb(Path.Combine(folder, "Manifest.db"),
            "CREATE TABLE Files (fileID TEXT PRIMARY KEY, domain TEXT, relativePath TEXT, flags INTEGER, file BLOB);",
            files.Select(f => ("INSERT INTO Files VALUES ($a, $b, $c, 1, NULL)", new object?[] { f.FileId, f.Domain, f.RelativePath })));
        return folder;
    }

    /// <summary>Registers the device as not connected, owned by <paramref name="owner"/>, in the service's device registry.</summary>
    public static void RegisterDevice(string databasesRoot, string backupFolder, string owner, string udid = Udid)
    {
        // CREATE TABLE IF NOT EXISTS and INSERT OR REPLACE let a later call add a device to, or
        // overwrite one in, an existing registry. $b fills both owner columns, $e fills all three
        // time columns, and automatic backup is off.
        Directory.CreateDirectory(databasesRoot);
        var now = DateTime.UtcNow.ToString("O");
        WriteDb(Path.Combine(databasesRoot, "device-registry.db"),
            "CREATE TABLE IF NOT EXISTS DeviceRegistrations (DeviceUdid TEXT PRIMARY KEY NOT NULL, OwnerUsername TEXT NOT NULL, OwnerSid TEXT NOT NULL, " +
            "BackupPath TEXT NOT NULL, DeviceName TEXT, DeviceModel TEXT, ProductVersion TEXT, AutoBackupEnabled INTEGER NOT NULL DEFAULT 1, " +
            "LastBackupTime TEXT, CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL);",
            new[] { ("INSERT OR REPLACE INTO DeviceRegistrations VALUES ($a, $b, $b, $c, $d, 'iPhone14,2', '17.4', 0, $e, $e, $e)",
                      new object?[] { udid, owner, backupFolder, DeviceName, now }) });
    }

    /// <summary>
    /// Describes an iPhone to the device stand-in (the folder its setting WeltaVio_STANDIN_DEVICES names):
    /// <c>standInRoot/udid/files/&lt;Domain&gt;/&lt;path&gt;</c> holds this backup's files, and device.json,
    /// written last, the given description. Returns the device's folder.
    /// </summary>
    public static string WriteStandInDevice(string standInRoot, string udid, System.Text.Json.Nodes.JsonObject description)
    {
        var folder = Path.Combine(standInRoot, udid);
        foreach (var file in Files())
        {
            var path = Path.Combine(folder, "files", file.Domain, file.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, file.Content);
        }
        // device.json is written under a temporary name and then moved into place, so anything
        // waiting for it sees it only when complete, and only after all the files.
        File.WriteAllText(Path.Combine(folder, "device.json.tmp"), description.ToJsonString());
        File.Move(Path.Combine(folder, "device.json.tmp"), Path.Combine(folder, "device.json"));
        return folder;
    }

    /// <summary>
    /// A tick is 100 ns, so ticks times 100 gives nanoseconds since the reference moment in the
    /// code; one second after it is 10,000,000 ticks, which is 1,000,000,000 ns.
    /// </summary>
    public static long AppleNanoseconds(DateTime utc) => (utc - new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks * 100;

    private static byte[] SmsDb(IEnumerable<(string Sql, object?[] Values)>? edits)
    {
        // Handles and chats are inserted by position, so their values must follow the column order
        // of the schema below. Chats 1 and 2 are one-to-one with style 45; chat 3 is a named group
        // with style 43, joined to both handles.
        var rows = new List<(string, object?[])>
        {
            ("INSERT INTO handle VALUES (1, '+15550100001', 'us', 'iMessage', '+15550100001', NULL)", Array.Empty<object?>()),
            ("INSERT INTO handle VALUES (2, 'bob@example.com', 'us', 'iMessage', 'bob@example.com', NULL)", Array.Empty<object?>()),
            ("INSERT INTO chat VALUES (1, 'iMessage;-;+15550100001', '+15550100001', NULL, 'G1', 45, 'iMessage', 0)", Array.Empty<object?>()),
            ("INSERT INTO chat VALUES (2, 'iMessage;-;bob@example.com', 'bob@example.com', NULL, 'G2', 45, 'iMessage', 0)", Array.Empty<object?>()),
            ("INSERT INTO chat VALUES (3, 'iMessage;+;chat900', 'chat900', 'Weekend plans', 'G3', 43, 'iMessage', 0)", Array.Empty<object?>()),
            ("INSERT INTO chat_handle_join VALUES (1, 1), (2, 2), (3, 1), (3, 2)", Array.Empty<object?>()),
        };
        for (var i = 0; i < Messages.Length; i++)
        {
            var (guid, chat, handle, text) = Messages[i];
            var date = AppleNanoseconds(MessageDateUtc(i));
            // M3 has a null text column and only an attributed body holding AttributedOnlyText;
            // every other message with text gets a body that mirrors it.
            var attributed = guid == "M3" ? Typedstream.AttributedString(AttributedOnlyText)
                : text is null ? null : Typedstream.AttributedString(text);
            // M4 replies to M3; the same value fills both thread_originator_guid and
            // reply_to_guid, and the part is "0:0:28".
            var replyTo = guid == "M4" ? "M3" : null;
            // M5 is the reaction to M2, with an associated guid prefixed "p:0/" and type 2000.
            var (assocGuid, assocType) = guid == "M5" ? ("p:0/M2", 2000) : ((string?)null, 0);
            // 60,000,000,000 ns is 60 s, which matches the time of the second version in
            // EditChain.
            long edited = guid == "M7" ? date + 60_000_000_000 : 0;
            // The column list is named, so the schema's column order does not matter here. The 13
            // values bind to $a through $m; the date ($e) fills both date and date_read, and
            // is_from_me is 1 when the handle is 0.
            rows.Add(("INSERT INTO message (ROWID, guid, text, handle_id, service, date, is_from_me, is_read, date_read, thread_originator_guid, " +
                      "thread_originator_part, is_audio_message, item_type, associated_message_type, expressive_send_style_id, balloon_bundle_id, " +
                      "date_edited, attributedBody, reply_to_guid, associated_message_guid, schedule_type, schedule_state, message_summary_info) VALUES " +
                      "($a, $b, $c, $d, 'iMessage', $e, $f, 1, $e, $g, $h, 0, 0, $i, NULL, NULL, $j, $k, $g, $l, 0, 0, $m)",
                new object?[] { i + 1, guid, text, handle, date, handle == 0 ? 1 : 0, replyTo, replyTo is null ? null : "0:0:28",
                                assocType, edited, attributed, assocGuid, guid == "M7" ? EditChain(date, EditedOriginalText, text!) : null }));
            // Join rows use i + 1 so that they match the message ROWIDs.
            rows.Add(("INSERT INTO chat_message_join VALUES ($a, $b)", new object?[] { i + 1, chat }));
        }
        // Attachment paths are stored as "~/" followed by the MediaDomain relative path.
        rows.Add(("INSERT INTO attachment VALUES (1, 'AT-1111-AAAA', $a, 'IMG_0001.jpg', 'public.jpeg', 'image/jpeg', 0, 0, 5, NULL)",
                  new object?[] { "~/" + JpegRelativePath }));
        rows.Add(("INSERT INTO attachment VALUES (2, 'AT-2222-BBBB', $a, 'drawing.png', 'public.png', 'image/png', 0, 0, 5, NULL)",
                  new object?[] { "~/" + PngRelativePath }));
        // Attachment 1 belongs to message 6 (M6), and attachment 2 to message 9 (M9).
        rows.Add(("INSERT INTO message_attachment_join VALUES (1, 6), (2, 9)", Array.Empty<object?>()));
        // The caller's edits run after every fixture row, so they can change or delete those rows.
        rows.AddRange(edits ?? []);
        return BuildDb(
            "CREATE TABLE chat (ROWID INTEGER PRIMARY KEY, guid TEXT, chat_identifier TEXT, display_name TEXT, group_id TEXT, style INTEGER, service_name TEXT, last_read_message_timestamp INTEGER);" +
            "CREATE TABLE handle (ROWID INTEGER PRIMARY KEY, id TEXT, country TEXT, service TEXT, uncanonicalized_id TEXT, person_centric_id TEXT);" +
            "CREATE TABLE message (ROWID INTEGER PRIMARY KEY, guid TEXT, text TEXT, handle_id INTEGER, service TEXT, date INTEGER, is_from_me INTEGER, is_read INTEGER, " +
            "date_read INTEGER, thread_originator_guid TEXT, thread_originator_part TEXT, is_audio_message INTEGER, item_type INTEGER, associated_message_type INTEGER, " +
            "expressive_send_style_id TEXT, balloon_bundle_id TEXT, date_edited INTEGER, message_summary_info BLOB, group_title TEXT, group_action_type INTEGER, " +
            "other_handle INTEGER, attributedBody BLOB, reply_to_guid TEXT, associated_message_guid TEXT, payload_data BLOB, schedule_type INTEGER, schedule_state INTEGER);" +
            "CREATE TABLE chat_handle_join (chat_id INTEGER, handle_id INTEGER);" +
            "CREATE TABLE chat_message_join (message_id INTEGER, chat_id INTEGER);" +
            "CREATE TABLE attachment (ROWID INTEGER PRIMARY KEY, guid TEXT, filename TEXT, transfer_name TEXT, uti TEXT, mime_type TEXT, total_bytes INTEGER, " +
            "is_sticker INTEGER, transfer_state INTEGER, emoji_image_short_description TEXT);" +
            "CREATE TABLE message_attachment_join (attachment_id INTEGER, message_id INTEGER);",
            rows);
    }

    /// <summary>message_summary_info of an edited message: part 0's versions (typedstream text, seconds since 2001), oldest first.</summary>
    private static byte[] EditChain(long dateNs, string original, string final) => BinaryPropertyListWriter.WriteToArray(new NSDictionary
    {
        ["ec"] = new NSDictionary
        {
            ["0"] = new NSArray(
                new NSDictionary { ["t"] = new NSData(Typedstream.AttributedString(original)), ["d"] = new NSNumber(dateNs / 1e9) },
                new NSDictionary { ["t"] = new NSData(Typedstream.AttributedString(final)), ["d"] = new NSNumber(dateNs / 1e9 + 60) }),
        },
    });

    /// <summary>
    /// Two contacts whose ROWIDs are matched by record_id in ABMultiValue; the phone number is
    /// stored formatted, unlike the plain digits in the sms.db handle.
    /// </summary>
    private static byte[] AddressBookDb() => BuildDb(
        "CREATE TABLE ABPerson (ROWID INTEGER PRIMARY KEY, First TEXT, Last TEXT);" +
        "CREATE TABLE ABMultiValue (UID INTEGER PRIMARY KEY, record_id INTEGER, property INTEGER, value TEXT);",
        new[]
        {
            ("INSERT INTO ABPerson VALUES (1, 'Alice', 'Anders'), (2, 'Bob', 'Brown')", Array.Empty<object?>()),
            ("INSERT INTO ABMultiValue VALUES (1, 1, 3, '+1 (555) 010-0001'), (2, 2, 4, 'bob@example.com')", Array.Empty<object?>()),
        });

    /// <summary>Alice's (ABPerson 1) contact photo, a 60x80 JPEG; Bob has none.</summary>
    private static byte[] AddressBookImagesDb() => BuildDb(
        "CREATE TABLE ABThumbnailImage (ROWID INTEGER PRIMARY KEY, record_id INTEGER, format INTEGER, data BLOB);",
        new[] { ("INSERT INTO ABThumbnailImage VALUES (1, 1, 0, $a)", new object?[] { Image(SKEncodedImageFormat.Jpeg, SKColors.SeaGreen, 60, 80) }) });

    /// <summary>
    /// A solid-colour image encoded at quality 90, sized 64x48 unless other dimensions are given.
    /// </summary>
    private static byte[] Image(SKEncodedImageFormat format, SKColor color, int width = 64, int height = 48)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        using var data = bitmap.Encode(format, 90);
        return data.ToArray();
    }

    /// <summary>
    /// Each call gets a unique temporary file, which is deleted even when writing the database
    /// fails.
    /// </summary>
    private static byte[] BuildDb(string schema, IEnumerable<(string Sql, object?[] Values)> rows)
    {
        var path = Path.Combine(Path.GetTempPath(), $"weltavio-fixture-{Guid.NewGuid():N}.db");
        try
        {
            WriteDb(path, schema, rows);
            return File.ReadAllBytes(path);
        }
        finally
        {
            File.Delete(path);
        }
    }

    private static void WriteDb(string path, string schema, IEnumerable<(string Sql, object?[] Values)> rows)
    {
        // Pooling is off, so disposing the connection releases the file before BuildDb reads and
        // deletes it.
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
        {
            connection.Open();
            using (var create = connection.CreateCommand())
            {
                create.CommandText = schema;
                create.ExecuteNonQuery();
            }
            foreach (var (sql, values) in rows)
            {
                using var insert = connection.CreateCommand();
                insert.CommandText = sql;
                for (var i = 0; i < values.Length; i++)
                    insert.Parameters.AddWithValue("$" + (char)('a' + i), values[i] ?? DBNull.Value);
                insert.ExecuteNonQuery();
            }
        }
    }
}
