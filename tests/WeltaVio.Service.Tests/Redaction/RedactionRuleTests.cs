/*
 * Checks the rules behind resolve on the shared extracted service. It covers how manual and rule
 * spans are sorted and merged, how a rule exception exempts a single occurrence, and how rule
 * patterns are matched as literal text. It also covers which malformed requests are refused, with
 * which status and error code. Each test works in a new view of Alice's chat, so its rules and
 * marks stay apart from the other tests.
 */
using System.Net;
using WeltaVio.Service.Tests.Extraction;

namespace WeltaVio.Service.Tests.Redaction;

/// <summary>The rules resolve rests on: span merging, rule exceptions, literal rule patterns, and the refused requests.</summary>
[Collection(ExtractedServiceCollection.Name)]
public sealed class RedactionRuleTests(ExtractedServiceFixture service)
{
    private readonly RedactionApi _api = new(service);

    [Fact]
    public async Task Resolve_SortsAndMergesOverlappingAndTouchingSpans_AndAMixOfSourcesBecomesTrust()
    {
        var view = await _api.NewViewAsync("Merge");
        // Spans are added out of order: [20,22), [3,8), [0,5) and [8,10).
        await _api.AddSpanAsync(view, "M4", 20, 2);
        await _api.AddSpanAsync(view, "M4", 3, 5);
        await _api.AddSpanAsync(view, "M4", 0, 5);
        await _api.AddSpanAsync(view, "M4", 8, 2);
        // Once sorted, [0,5) and [3,8) overlap and become [0,8), which touches [8,10) and grows to
        // [0,10); [20,22) stays separate.
        Assert.Equal(new[] { (0, 10, "ManualSpan"), (20, 22, "ManualSpan") }, await _api.SpansAsync(view, "M4"));

        await _api.AddRuleAsync(view, "Alice");
        await _api.AddSpanAsync(view, "M2", 6, 6);
        // The rule hit [3,8) in M2 overlaps the manual span [6,12), and they merge into [3,12); a
        // merged span with two sources gets the source Trust.
        Assert.Equal(new[] { (3, 12, "Trust") }, await _api.SpansAsync(view, "M2"));
    }

    [Fact]
    public async Task RuleException_ExemptsOnlyTheOccurrenceAtExactlyItsRange_OfItsOwnRule()
    {
        var view = await _api.NewViewAsync("Exceptions");
        var rule = await _api.AddRuleAsync(view, "Alice");
        var exempt = (await _api.PostAsync("rules/exceptions/add", new { RuleId = rule, MessageId = "M2", Start = 3, Length = 5 }))
            .GetProperty("exception");
        // The exception is stored as [3,8), start plus length, which is exactly the rule's hit in
        // M2.
        Assert.Equal((3, 8), (exempt.GetProperty("spanStart").GetInt32(), exempt.GetProperty("spanEnd").GetInt32()));
        // [6,10) is one character short of the hit [6,11) in M1, so it exempts nothing.
        await _api.PostAsync("rules/exceptions/add", new { RuleId = rule, MessageId = "M1", Start = 6, Length = 4 });
        Assert.Equal(2, (await _api.PostAsync("rules/exceptions/list", new { RuleId = rule })).GetProperty("exceptions").GetArrayLength());

        var resolved = await _api.ResolveAsync(view, "M1", "M2", "M5");
        Assert.Empty(RedactionApi.Spans(resolved.GetProperty("M2")));
        Assert.Equal(new[] { (6, 11, "Rule") }, RedactionApi.Spans(resolved.GetProperty("M1")));
        // M5's hit has no exception, so it stays.
        Assert.Equal(new[] { (10, 15, "Rule") }, RedactionApi.Spans(resolved.GetProperty("M5")));

        var other = await _api.AddRuleAsync(view, "alice", caseInsensitive: true);
        // A second rule that matches the same text still redacts M2, because the exception belongs
        // only to the first rule.
        Assert.Equal(new[] { (3, 8, "Rule") }, await _api.SpansAsync(view, "M2"));
        await _api.PostAsync("rules/delete", new { RuleId = other });
        await _api.PostAsync("rules/exceptions/remove", new { ExceptionId = exempt.GetProperty("exceptionId").GetString() });
        // With the other rule deleted and the exception removed, the first rule redacts M2 again.
        Assert.Equal(new[] { (3, 8, "Rule") }, await _api.SpansAsync(view, "M2"));
    }

    [Fact]
    public async Task RulePatterns_MatchLiterally_WithWholeWordAndCaseAsSet()
    {
        var view = await _api.NewViewAsync("Patterns");
        // "tomorrow?", "(" and "." are taken as literal text, "Ali" must stand as a whole word,
        // and lowercase "alice" is case-sensitive.
        foreach (var (pattern, wholeWord, caseInsensitive) in new[] { ("tomorrow?", false, false), ("(", false, false), (".", false, false),
                     ("Ali", true, true), ("alice", false, false) })
            await _api.AddRuleAsync(view, pattern, wholeWord, caseInsensitive);

        var resolved = await _api.ResolveAsync(view, "M1", "M2");
        // Nothing matches M1, so "alice" misses the capitalised hit at [6,11) seen in other tests,
        // and "." does not match arbitrary characters.
        Assert.Empty(RedactionApi.Spans(resolved.GetProperty("M1")));
        // The single hit in M2 is nine characters long, the length of "tomorrow?", so the question
        // mark is matched as a literal character.
        Assert.Equal(new[] { (16, 25, "Rule") }, RedactionApi.Spans(resolved.GetProperty("M2")));
    }

    [Fact]
    public async Task Requests_ForAnUnknownView_AnEmptyPattern_OrASpanOutsideTheMessage_AreRefused()
    {
        var view = await _api.NewViewAsync("Refusals");
        foreach (var (path, body, status, code) in new (string, object, HttpStatusCode, string)[]
                 {
                     ("resolve", new { ViewId = "no-such-view", MessageIds = new[] { "M1" } }, HttpStatusCode.Conflict, "INVALID_OPERATION"),
                     ("views/create-from", new { ChatId = _api.AliceChat, SourceViewId = "no-such-view", NewName = "x" }, HttpStatusCode.Conflict, "INVALID_OPERATION"),
                     ("rules/add", new { ViewId = view, Pattern = "" }, HttpStatusCode.BadRequest, "VALIDATION_FAILED"),
                     ("auto-redacts/add", new { RawPattern = "" }, HttpStatusCode.BadRequest, "VALIDATION_FAILED"),
                     ("marks/add-span", new { ViewId = view, MessageId = "M1", Start = -1, Length = 3 }, HttpStatusCode.BadRequest, "VALIDATION_FAILED"),
                     ("marks/add-span", new { ViewId = view, MessageId = "M1", Start = 2, Length = 0 }, HttpStatusCode.BadRequest, "VALIDATION_FAILED"),
                     ("rules/exceptions/add", new { RuleId = "r", MessageId = "M1", Start = -1, Length = 3 }, HttpStatusCode.BadRequest, "VALIDATION_FAILED"),
                 })
        {
            // Each refused request is checked for both its status and the errorCode in its body.
            var (actual, json) = await _api.SendAsync(path, body);
            Assert.Equal((status, code), (actual, json.GetProperty("errorCode").GetString()));
        }

        // The refused rule and span requests left nothing behind in the view.
        Assert.Empty((await _api.PostAsync("rules/list", new { ViewId = view })).GetProperty("rules").EnumerateArray());
        Assert.Empty(await _api.SpansAsync(view, "M1"));
    }
}
