/*
 * Runs the redaction jobs end to end against the shared extracted service: views, rules, marks,
 * resolve, snapshots and auto-redact strings. Each test creates its own views through
 * RedactionApi, so its rules and marks stay in that view. The fixture messages and the auto-redact
 * list are shared across the collection. Tests that check broadcasts join the device group through
 * HubEvents before acting and then wait for the named event. The auto-redact test also reads the
 * service's redactions.db directly to see how a pattern is stored.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Service.Tests.Extraction;
using static WeltaVio.Service.Tests.Redaction.HubEvents;

namespace WeltaVio.Service.Tests.Redaction;

/// <summary>The redaction jobs (views, rules, marks, resolve, snapshot, auto-redact) on the extracted service.</summary>
[Collection(ExtractedServiceCollection.Name)]
public sealed class RedactionJobTests(ExtractedServiceFixture service)
{
    private readonly RedactionApi _api = new(service);

    [Fact]
    public async Task Views_GoThroughTheirLifecycle_AndEachChangeIsBroadcastToTheDeviceGroup()
    {
        await using var events = await JoinAsync(service);
        var chat = _api.AliceChat;
        // ensure-default is idempotent: a second call for the same chat returns the same view id.
        var defaultView = (await _api.PostAsync("views/ensure-default", new { ChatId = chat })).GetProperty("view").GetProperty("viewId").GetString()!;
        Assert.Equal(defaultView, (await _api.PostAsync("views/ensure-default", new { ChatId = chat })).GetProperty("view").GetProperty("viewId").GetString());

        var view = await _api.NewViewAsync("For counsel");
        // The created event carries the whole view object, while the update event below carries
        // viewId, chatId and deviceUdid at the top level.
        await events.WaitAsync("RedactionViewCreated", e => e.GetProperty("view").GetProperty("viewId").GetString() == view);
        await _api.PostAsync("views/rename", new { ViewId = view, NewName = "For court" });
        await events.WaitAsync("RedactionViewUpdated", e => Has(e, "viewId", view) && Has(e, "chatId", chat) && Has(e, "deviceUdid", service.Udid));
        await _api.PostAsync("views/mark-active", new { ViewId = view });
        // After mark-active, this view is the chat's most recently used one.
        Assert.Equal(view, (await _api.PostAsync("views/mru", new { ChatId = chat })).GetProperty("view").GetProperty("viewId").GetString());
        // Promoting the default view also renames it, and the list below shows the new name
        // "Original".
        await _api.PostAsync("views/promote-default", new { ViewId = defaultView, Name = "Original" });

        await _api.PostAsync("views/archive", new { ViewId = view });
        // By default the list leaves out archived views, so the archived view is missing while the
        // default view is still there.
        var visible = (await _api.PostAsync("views/list", new { ChatId = chat })).GetProperty("views").EnumerateArray()
            .ToDictionary(v => v.GetProperty("viewId").GetString()!, v => v.GetProperty("name").GetString());
        Assert.Equal("Original", visible[defaultView]);
        Assert.DoesNotContain(view, visible.Keys);
        await _api.PostAsync("views/delete", new { ViewId = view });
        await events.WaitAsync("RedactionViewDeleted", e => Has(e, "viewId", view));
        // Once deleted, the view is gone even when archived views are included.
        Assert.DoesNotContain((await _api.PostAsync("views/list", new { ChatId = chat, IncludeArchived = true })).GetProperty("views").EnumerateArray(),
            v => v.GetProperty("viewId").GetString() == view);
    }

    [Fact]
    public async Task Rule_HidesItsMatchesInResolve_AndItsHitsAreCounted()
    {
        await using var events = await JoinAsync(service);
        var view = await _api.NewViewAsync("Rule");
        // A case-insensitive rule for "alice"; the hits below are five characters wide, the length
        // of the pattern.
        var rule = await _api.AddRuleAsync(view, "alice", caseInsensitive: true);
        // Adding a rule is broadcast as an update of its view.
        await events.WaitAsync("RedactionViewUpdated", e => Has(e, "viewId", view));

        var resolved = await _api.ResolveAsync(view, "M1", "M2", "M3", "M6");
        // M1 is hit at [6,11) and M2 at [3,8), the end being the start plus the pattern length; M3
        // has no occurrence.
        Assert.Equal(new[] { (6, 11, "Rule") }, RedactionApi.Spans(resolved.GetProperty("M1")));
        Assert.Equal(new[] { (3, 8, "Rule") }, RedactionApi.Spans(resolved.GetProperty("M2")));
        Assert.Empty(RedactionApi.Spans(resolved.GetProperty("M3")));
        Assert.Empty(RedactionApi.Spans(resolved.GetProperty("M6")));  // another chat's message

        // M1, M2 and the reaction M5 in the stored chat; of the messages sent, only the one naming Alice.
        Assert.Equal(3, (await _api.PostAsync("rules/count-for-chat", new { ViewId = view, ChatId = _api.AliceChat })).GetProperty("hitsByRuleId").GetProperty(rule).GetInt32());
        var sent = new[] { new { MessageId = "X1", BodyText = "ALICE again" }, new { MessageId = "X2", BodyText = "nobody" } };
        // count-hits and hit-messages match against text sent in the request, not stored messages:
        // "ALICE again" matches case-insensitively and "nobody" does not.
        Assert.Equal(1, (await _api.PostAsync("rules/count-hits", new { ViewId = view, Messages = sent })).GetProperty("hitsByRuleId").GetProperty(rule).GetInt32());
        Assert.Equal("X1", Assert.Single((await _api.PostAsync("rules/hit-messages", new { ViewId = view, RuleId = rule, Messages = sent })).GetProperty("messageIds").EnumerateArray()).GetString());

        // A disabled rule adds no spans; it is enabled again before the delete, so the delete acts
        // on an enabled rule.
        await _api.PostAsync("rules/set-enabled", new { RuleId = rule, Enabled = false });
        Assert.Empty(await _api.SpansAsync(view, "M1"));
        await _api.PostAsync("rules/set-enabled", new { RuleId = rule, Enabled = true });
        await _api.PostAsync("rules/delete", new { RuleId = rule });
        Assert.Empty((await _api.PostAsync("rules/list", new { ViewId = view })).GetProperty("rules").EnumerateArray());
        // After the delete, the view lists no rules and M1 is clear again.
        Assert.Empty(await _api.SpansAsync(view, "M1"));
    }

    [Fact]
    public async Task ManualSpan_ShowsInResolveWithItsMark_UntilRemoved()
    {
        var view = await _api.NewViewAsync("Span");
        // A span from 0 with length 8 resolves to [0,8), because end is start plus length.
        var mark = await _api.AddSpanAsync(view, "M4", 0, 8);

        var span = Assert.Single((await _api.ResolveAsync(view, "M4")).GetProperty("M4").GetProperty("spans").EnumerateArray());
        // A manual span has the source ManualSpan and carries the id of the mark that made it.
        Assert.Equal((0, 8, "ManualSpan", mark), (span.GetProperty("start").GetInt32(), span.GetProperty("end").GetInt32(),
            span.GetProperty("source").GetString(), span.GetProperty("markId").GetString()));

        await _api.PostAsync("marks/remove", new { MarkId = mark });
        Assert.Empty(await _api.SpansAsync(view, "M4"));
    }

    [Fact]
    public async Task WholeMessageMark_RedactsTheWholeMessage_UntilRemoved()
    {
        var view = await _api.NewViewAsync("Whole");
        var mark = (await _api.PostAsync("marks/add-whole-message", new { ViewId = view, MessageId = "M3" })).GetProperty("mark");
        // A whole-message mark has the kind WholeMessage rather than a range.
        Assert.Equal("WholeMessage", mark.GetProperty("kind").GetString());

        var resolved = await _api.ResolveAsync(view, "M3", "M4");
        // Resolve flags the marked message and names its mark, while the unmarked message in the
        // same request is not flagged.
        Assert.True(resolved.GetProperty("M3").GetProperty("wholeMessageRedacted").GetBoolean());
        Assert.Equal(mark.GetProperty("markId").GetString(), resolved.GetProperty("M3").GetProperty("wholeMarkId").GetString());
        Assert.False(resolved.GetProperty("M4").GetProperty("wholeMessageRedacted").GetBoolean());

        await _api.PostAsync("marks/remove", new { MarkId = mark.GetProperty("markId").GetString() });
        // Removing the mark clears the whole-message flag.
        Assert.False((await _api.ResolveAsync(view, "M3")).GetProperty("M3").GetProperty("wholeMessageRedacted").GetBoolean());
    }

    [Fact]
    public async Task ViewClone_KeepsRulesAndMarks_AndASnapshotRecordsTheExport()
    {
        var source = await _api.NewViewAsync("Source");
        await _api.AddRuleAsync(source, "lunch");
        // The source view gets one of each: a rule, a span and a whole-message mark, and the clone
        // must carry all three.
        await _api.AddSpanAsync(source, "M1", 0, 5);
        await _api.PostAsync("marks/add-whole-message", new { ViewId = source, MessageId = "M3" });

        var clone = (await _api.PostAsync("views/create-from", new { ChatId = _api.AliceChat, SourceViewId = source, NewName = "Clone" })).GetProperty("view");
        // The clone records the view it was copied from.
        Assert.Equal(source, clone.GetProperty("derivedFromViewId").GetString());
        var cloneId = clone.GetProperty("viewId").GetString()!;
        var resolved = await _api.ResolveAsync(cloneId, "M1", "M2", "M3");
        // The span [0,5) on M1, the rule hit for "lunch" at [10,15) on M2 and the whole-message
        // mark on M3 all come through to the clone.
        Assert.Equal(new[] { (0, 5, "ManualSpan") }, RedactionApi.Spans(resolved.GetProperty("M1")));
        Assert.Equal(new[] { (10, 15, "Rule") }, RedactionApi.Spans(resolved.GetProperty("M2")));
        Assert.True(resolved.GetProperty("M3").GetProperty("wholeMessageRedacted").GetBoolean());

        // A snapshot tied to an export stores its Bates range on the view, and the listing then
        // shows it.
        await _api.PostAsync("snapshot", new { ViewId = cloneId, ExportId = "export-1", BatesRange = "WV-0001-WV-0004" });
        var listed = (await _api.PostAsync("views/list", new { ChatId = _api.AliceChat })).GetProperty("views").EnumerateArray()
            .Single(v => v.GetProperty("viewId").GetString() == cloneId);
        Assert.Equal("WV-0001-WV-0004", listed.GetProperty("lastExportedBatesRange").GetString());
    }

    [Fact]
    public async Task AutoRedact_IsStoredEncrypted_MatchedInTheChat_AndOnceAppliedShowsInResolve()
    {
        // The group chat (M8, M9), so that the rule the apply puts into every view of the chat stays out of the other tests.
        await using var events = await JoinAsync(service);
        var chat = _api.Scalar("SELECT ChatId FROM Messages WHERE IosGuid = 'M9'");
        var id = (await _api.PostAsync("auto-redacts/add", new { RawPattern = "Drawing", WholeWord = true, CaseInsensitive = true }))
            .GetProperty("autoRedact").GetProperty("stringId").GetString()!;
        Assert.Contains((await _api.PostAsync("auto-redacts/list", new { })).GetProperty("autoRedacts").EnumerateArray(),
            a => a.GetProperty("stringId").GetString() == id && a.GetProperty("pattern").GetString() == "Drawing");
        // Raw bytes of the stored pattern; they must not be empty and must not contain the
        // plaintext when read as UTF-8.
        var stored = StoredPattern(id);
        Assert.NotEmpty(stored);
        Assert.DoesNotContain("Drawing", Encoding.UTF8.GetString(stored));

        // Matching runs on the text sent here. "Group reply from Bob with a " is 28 characters
        // long, so "drawing" spans [28,35), matched case-insensitively as a whole word.
        var sent = new[] { new { MessageId = "M9", BodyText = "Group reply from Bob with a drawing" } };
        var match = Assert.Single((await _api.PostAsync("auto-redacts/find-matches", new { ChatId = chat, Messages = sent })).GetProperty("matches").EnumerateArray(),
            m => m.GetProperty("stringId").GetString() == id);
        Assert.Equal((28, 35), (match.GetProperty("start").GetInt32(), match.GetProperty("end").GetInt32()));
        // Before the apply, the string has exactly one unsettled match in this chat.
        Assert.Equal(1, (await UnsettledAsync(chat)).Single(u => u.GetProperty("stringId").GetString() == id).GetProperty("matchCount").GetInt32());

        // The apply turns the match into a rule span in the chat's default view and settles it;
        // the event shows that the change was broadcast for this chat.
        await _api.PostAsync("auto-redacts/apply", new { ChatId = chat, StringId = id });
        await events.WaitAsync("AutoRedactMatchesChanged", e => Has(e, "chatId", chat));
        var defaultView = (await _api.PostAsync("views/ensure-default", new { ChatId = chat })).GetProperty("view").GetProperty("viewId").GetString()!;
        // The span's source is Rule, so an applied auto-redact resolves the same way as a rule of
        // the view.
        Assert.Equal(new[] { (28, 35, "Rule") }, await _api.SpansAsync(defaultView, "M9"));
        Assert.DoesNotContain(await UnsettledAsync(chat), u => u.GetProperty("stringId").GetString() == id);

        // Dismissed in another chat, then changed to a pattern found there: still settled there; removed.
        var bobChat = _api.Scalar("SELECT ChatId FROM Messages WHERE IosGuid = 'M6'");
        await _api.PostAsync("auto-redacts/dismiss", new { ChatId = bobChat, StringId = id });
        // The update changes the pattern and the matching options, but the dismissal made before
        // it still holds in Bob's chat.
        await _api.PostAsync("auto-redacts/update", new { StringId = id, PlaintextPattern = "photo", WholeWord = false, CaseInsensitive = false });
        Assert.DoesNotContain(await UnsettledAsync(bobChat), u => u.GetProperty("stringId").GetString() == id);
        await _api.PostAsync("auto-redacts/remove", new { StringId = id });
        await events.WaitAsync("AutoRedactListChanged", _ => events.Received.Count(r => r.Name == "AutoRedactListChanged") > 2);  // add, update, remove
        Assert.DoesNotContain((await _api.PostAsync("auto-redacts/list", new { })).GetProperty("autoRedacts").EnumerateArray(),
            a => a.GetProperty("stringId").GetString() == id);
    }

    /// <summary>
    /// Unsettled matches over the chat's whole conversation, returned as an array.
    /// </summary>
    private async Task<JsonElement[]> UnsettledAsync(string chatId)
        => (await _api.PostAsync("auto-redacts/get-unsettled-matches", new { ChatId = chatId, ScanWholeConversation = true }))
            .GetProperty("unsettled").EnumerateArray().ToArray();

    /// <summary>The stored pattern of an auto-redact string, as the service's own redactions.db holds it.</summary>
    private static byte[] StoredPattern(string stringId)
    {
        // Opened read-only, with pooling off so that the file is not kept open after the
        // connection is disposed.
        using var connection = new SqliteConnection($"Data Source={WeltaVioPaths.DataFile("redactions.db")};Mode=ReadOnly;Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT encrypted_pattern FROM redaction_auto_redact_strings WHERE string_id = $id";
        command.Parameters.AddWithValue("$id", stringId);
        // The result is cast to byte[], so the column must hold a blob for this id.
        return (byte[])command.ExecuteScalar()!;
    }
}
