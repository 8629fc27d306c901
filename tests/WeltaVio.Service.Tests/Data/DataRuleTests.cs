/*
 * Tests data-layer components directly against temporary SQLite files and a backup folder written
 * by BackupFixture: manifest lookup, deletion detection, integrity re-audit, FTS upkeep, backup
 * history trimming and redaction cascades. xUnit makes a new instance per test, so each test gets
 * its own temp directory, removed in Dispose. Message databases are built from the production
 * schema script under unique names, and the helpers open non-pooled connections that close with
 * their using blocks.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using WeltaVio.Core.Data;
using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.Models;
using WeltaVio.Core.Services;
using WeltaVio.Decoders.Typedstream;
using WeltaVio.Devices.Contracts.Models;
using WeltaVio.Service.Data;
using WeltaVio.Service.Extraction;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;
using WeltaVio.Service.Orchestration;
using WeltaVio.Service.Repositories;
using WeltaVio.TestSupport;
using static WeltaVio.Service.Tests.Extraction.ExtractionRuleTests;

namespace WeltaVio.Service.Tests.Data;

/// <summary>Rules of the message database that extraction, search, history and redaction rest on.</summary>
public sealed class DataRuleTests : IDisposable
{
    /// <summary>
    /// A fresh directory per test instance holds every database and backup folder that test writes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("weltavio-data-").FullName;

    public void Dispose()
    {
        // Clears pooled SQLite connections first, so none of them keeps a file open while the
        // directory is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Manifest_MapsAttachmentPathsOfMediaDomainToTheFilesOfTheBackup()
    {
        var backup = BackupFixture.WriteBackupFolder(_dir);
        var manifest = await new ManifestReader(NullLogger<ManifestReader>.Instance).LoadFileManifestAsync(backup);

        // The JPEG key is used as stored and the PNG key with "var/mobile/" in front; both map to
        // a file id.
        foreach (var key in new[] { BackupFixture.JpegRelativePath, "var/mobile/" + BackupFixture.PngRelativePath })
        {
            var fileId = manifest[key];
            // Backup files sit in a subfolder named by the first two characters of their id.
            Assert.True(File.Exists(Path.Combine(backup, fileId[..2], fileId)));
        }

        // The message database itself is absent from the map.
        Assert.DoesNotContain("Library/SMS/sms.db", manifest.Keys);
    }

    [Fact]
    public async Task Deletions_MarkVanishedMessagesAndReportReturnedOnes()
    {
        var backup = BackupFixture.WriteBackupFolder(_dir);
        var db = NewMessageDatabase();
        // Of the three messages, m1 and back carry ids present in the backup and gone does not;
        // back also has an earlier 'deleted' audit row.
        await ExecuteAsync(db, """
            INSERT INTO Chats (ChatId, DisplayName, IsGroup, ParticipantCount, CreatedAt, UpdatedAt) VALUES ('c', 'c', 0, 1, 'x', 'x');
            INSERT INTO Messages (MessageId, ChatId, Content, MessageDate, IsSent, IsDeleted, CreatedAt, UpdatedAt, IosGuid, MessageType)
            VALUES ('m1', 'c', 'kept', 'x', 0, 0, 'x', 'x', 'M1', 0), ('gone', 'c', 'gone', 'x', 0, 0, 'x', 'x', 'NOT-IN-BACKUP', 0),
                   ('back', 'c', 'back', 'x', 0, 0, 'x', 'x', 'M2', 0);
            INSERT INTO deletion_audit (AuditId, MessageId, Operation, DetectedAt) VALUES ('a1', 'back', 'deleted', '2024-01-01');
            """);
        var audit = new RecordingAudit();
        var accessor = new ContextAccessor { Current = Context(db) };

        var report = await new DeletionDetector(accessor, audit, NullLogger<DeletionDetector>.Instance)
            .DetectDeletionsAsync(backup, CancellationToken.None);

        // gone is reported deleted and back, whose id is in the backup again, is reported
        // restored. The audit sees the two calls in that order, and only gone's IsDeleted flag is
        // set.
        Assert.Equal(["NOT-IN-BACKUP"], report.DeletedGuids);
        Assert.Equal(["M2"], report.RestoredGuids);
        Assert.Equal(["deleted gone", "restored back"], audit.Calls);
        Assert.Equal(1L, Query(db, "SELECT IsDeleted FROM Messages WHERE MessageId = 'gone'"));
        Assert.Equal(0L, Query(db, "SELECT IsDeleted FROM Messages WHERE MessageId = 'm1'"));
    }

    [Fact]
    public async Task ReAudit_AChatWhoseUnresolvedRowsAllDecodeNow_Passes()
    {
        var path = NewMessageDatabase();
        // The message has no Content but an attributed body encoding the text, and both integrity
        // tables still mark it unresolved and the chat failed.
        await ExecuteAsync(path, $"""
            INSERT INTO Chats (ChatId, DisplayName, IsGroup, ParticipantCount, CreatedAt, UpdatedAt) VALUES ('c', 'c', 0, 1, 'x', 'x');
            INSERT INTO Messages (MessageId, ChatId, Content, MessageDate, IsSent, IsDeleted, CreatedAt, UpdatedAt, MessageType, AttributedBody)
            VALUES ('m', 'c', NULL, 'x', 0, 0, 'x', 'x', 0, X'{Convert.ToHexString(Typedstream.AttributedString("healed"))}');
            INSERT INTO MessageIntegrity (MessageId, ChatId, Resolution, DiscoveredAt) VALUES ('m', 'c', 'unresolved', 'x');
            INSERT INTO ChatIntegrity (ChatId, IosSourceCount, ExtractedCount, UnresolvedCount, IntegrityStatus, LastAuditedAt) VALUES ('c', 1, 1, 1, 'fail', 'x');
            """);
        await using var connection = Open(path);

        // The re-auditor uses a real content resolver, so the body decodes now. It counts one
        // healed row, writes the text to Content, and the chat passes with no unresolved rows
        // left.
        var result = await new IntegrityReAuditor(NullLogger<IntegrityReAuditor>.Instance, new ContentResolver(new TypedstreamObjectGraphDecoder()))
            .ReAuditAsync(connection, CancellationToken.None);

        Assert.Equal(1, result.HealedCount);
        Assert.Equal("healed", Query(path, "SELECT Content FROM Messages"));
        Assert.Equal(IntegrityStatusValues.Pass, Query(path, "SELECT IntegrityStatus FROM ChatIntegrity"));
    }

    [Fact]
    public async Task FtsIndex_FollowsEditsDeletionsAndNewMessages()
    {
        var path = NewMessageDatabase();
        // Row r has MessageType 2, so the first update indexes only the two other rows.
        await ExecuteAsync(path, """
            INSERT INTO Chats (ChatId, DisplayName, IsGroup, ParticipantCount, CreatedAt, UpdatedAt) VALUES ('c', 'c', 0, 1, 'x', 'x');
            INSERT INTO Messages (MessageId, ChatId, Content, MessageDate, IsSent, IsDeleted, CreatedAt, UpdatedAt, MessageType)
            VALUES ('a', 'c', 'alpha lunch', 'x', 0, 0, 'x', 'x', 0), ('b', 'c', 'bravo lunch', 'x', 0, 0, 'x', 'x', 0),
                   ('r', 'c', 'lunch tapback', 'x', 0, 0, 'x', 'x', 2);
            """);
        var indexer = new FtsIndexer(NullLogger<FtsIndexer>.Instance);
        await using var connection = Open(path);
        Assert.Equal(2, await indexer.UpdateIndexAsync(connection));

        // Editing a, deleting b and adding d must all be picked up by the next update on the same
        // connection.
        await ExecuteAsync(path, """
            UPDATE Messages SET Content = 'alpha dinner' WHERE MessageId = 'a';
            UPDATE Messages SET IsDeleted = 1 WHERE MessageId = 'b';
            INSERT INTO Messages (MessageId, ChatId, Content, MessageDate, IsSent, IsDeleted, CreatedAt, UpdatedAt, MessageType)
            VALUES ('d', 'c', 'delta lunch', 'x', 0, 0, 'x', 'x', 0);
            """);
        await indexer.UpdateIndexAsync(connection);

        // "lunch" now matches only d: b is deleted, a's text changed and r is never indexed;
        // "dinner" finds the edited a.
        Assert.Equal(["d"], await MatchAsync(connection, "lunch"));
        Assert.Equal(["a"], await MatchAsync(connection, "dinner"));
    }

    [Fact]
    public async Task History_KeepsTheNewestEntriesAndFindsTheLastSuccess()
    {
        // The resolver is pointed at the temp directory so history files stay inside it.
        var resolver = new DevicePathResolver(NullLogger<DevicePathResolver>.Instance,
            new StorageConfiguration { Databases = Path.Combine(_dir, "Databases"), Backups = Path.Combine(_dir, "Backups") });
        var repository = new BackupHistoryRepository(resolver, NullLogger<BackupHistoryRepository>.Instance);
        var device = Device.FromUdid(BackupFixture.Udid);
        for (var day = 1; day <= 3; day++)
        {
            // Entries for days 1 and 2 succeed and day 3 fails; maxEntries 2 keeps only the newest
            // two.
            await repository.AddAsync(new BackupHistoryEntry
            {
                BackupId = $"b{day}", Device = device, Success = day < 3,
                StartTime = new DateTime(2024, 5, day, 0, 0, 0, DateTimeKind.Utc), EndTime = new DateTime(2024, 5, day, 1, 0, 0, DateTimeKind.Utc),
            }, maxEntries: 2);
        }

        // Entries come back newest first, and the last success is b2 even though the failed b3 is
        // newer.
        Assert.Equal(["b3", "b2"], (await repository.GetByUdidAsync(device.Udid, 10)).Select(e => e.BackupId));
        Assert.Equal("b2", (await repository.GetMostRecentSuccessfulAsync(device.Udid))!.BackupId);
    }

    [Fact]
    public async Task Redaction_DeletingARuleOrAViewTakesItsDependentRowsAlong()
    {
        // One view with two rules, each rule with one exception, plus one manual span on the view.
        using var database = new RedactionDatabase(Path.Combine(_dir, "redactions.db"));
        var repository = new RedactionRepository(database, NullLogger<RedactionRepository>.Instance);
        var now = DateTime.UtcNow;
        await repository.InsertViewAsync(new RedactionViewRow("v", "chat", null!, null, null, null, null, false, now, now));
        foreach (var rule in new[] { "r1", "r2" })
        {
            await repository.InsertRuleAsync(new RedactionRuleRow(rule, "v", "secret", false, true, true, now, now));
            await repository.InsertRuleExceptionAsync(new RedactionRuleExceptionRow("e" + rule, rule, "m1", 0, 6));
        }

        await repository.InsertManualSpanAsync(new RedactionManualSpanRow("s", "v", "m1", 0, 3, now));

        // Deleting a rule takes its exception along but leaves the view in place as the default
        // for "chat".
        await repository.DeleteRuleAsync("r1");
        Assert.Null(await repository.GetRuleExceptionByIdAsync("er1"));
        Assert.Equal("v", (await repository.GetDefaultViewAsync("chat")).ViewId);

        // The cascade removes the view, its remaining rule, that rule's exception and the view's
        // spans.
        await repository.DeleteViewWithCascadeAsync("v");
        Assert.Null(await repository.GetViewByIdAsync("v"));
        Assert.Empty(await repository.ListRulesAsync("v"));
        Assert.Null(await repository.GetRuleExceptionByIdAsync("er2"));
        Assert.Empty(await repository.ListAllManualSpansForViewAsync("v"));
    }

    /// <summary>
    /// Creates a uniquely named database from the schema script and waits for it synchronously, so
    /// tests can call it without await.
    /// </summary>
    private string NewMessageDatabase()
    {
        var path = Path.Combine(_dir, $"weltavio-{Guid.NewGuid():N}.db");
        ExecuteAsync(path, MessageDatabaseConstants.CreateSchemaSQL).GetAwaiter().GetResult();
        return path;
    }

    /// <summary>
    /// Points a device context with default options at the given database, for components that read
    /// the database path from the context accessor.
    /// </summary>
    private static DeviceContext Context(string databasePath)
    {
        var device = Device.FromUdid(BackupFixture.Udid);
        device.DatabasePath = databasePath;
        return new DeviceContext { Device = device, Options = new BackupOptions() };
    }

    private static SqliteConnection Open(string path)
    {
        var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        return connection;
    }

    private static async Task ExecuteAsync(string path, string sql)
    {
        await using var connection = Open(path);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs an FTS MATCH and returns the ids sorted, so the result compares against a fixed list.
    /// </summary>
    private static async Task<List<string>> MatchAsync(SqliteConnection connection, string term)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT MessageId FROM Messages_fts WHERE Messages_fts MATCH @Term ORDER BY MessageId";
        command.Parameters.AddWithValue("@Term", term);
        var ids = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) ids.Add(reader.GetString(0));
        return ids;
    }

    /// <summary>
    /// A settable accessor, so a test can hand a component its device context without the service
    /// host.
    /// </summary>
    private sealed class ContextAccessor : IDeviceContextAccessor
    {
        public DeviceContext Current { get; set; } = null!;
    }

    /// <summary>
    /// Records each deletion or restoration as "operation messageId" in call order; audit history
    /// is always empty.
    /// </summary>
    private sealed class RecordingAudit : IDeletionAuditRepository
    {
        public List<string> Calls { get; } = [];

        public Task<DeletionAuditEntry> RecordDeletionAsync(string udid, string messageId, string? deviceUdid = null)
            => Record("deleted", messageId);

        public Task<DeletionAuditEntry> RecordRestorationAsync(string udid, string messageId, string? deviceUdid = null)
            => Record("restored", messageId);

        public Task<IEnumerable<DeletionAuditEntry>> GetAuditHistoryAsync(string udid, string messageId)
            => Task.FromResult(Enumerable.Empty<DeletionAuditEntry>());

        private Task<DeletionAuditEntry> Record(string operation, string messageId)
        {
            Calls.Add($"{operation} {messageId}");
            return Task.FromResult(new DeletionAuditEntry { AuditId = "x", MessageId = messageId, Operation = operation, DetectedAt = DateTime.UtcNow });
        }
    }
}
