/*
 * Keeps redaction views, rules, rule exceptions, marks and auto-redact strings in in-memory
 * dictionaries so that component tests get repeatable results without a server. Every create call
 * takes its id from one shared counter and its timestamps from the settable Now, so a given call
 * sequence always yields the same ids and times. Views are grouped by chat, rules and marks by
 * view, and exceptions by rule. Lookups for unknown keys create empty lists on demand. Rule and
 * auto-redact matching is a plain substring search, optionally ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>Deterministic in-memory redaction double for component tests.</summary>
internal sealed class FakeRedactionClient : IRedactionClient
{
    /// <summary>
    /// Optional per-chat message bodies; when a chat is seeded here,
    /// GetUnsettledAutoRedactMatchesAsync counts against these instead of the messages it is given.
    /// </summary>
    private readonly Dictionary<string, List<RedactionMessageBody>> _conversationBodiesByChat = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<RedactionViewDto>> _viewsByChat = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<RedactionRuleDto>> _rulesByView = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<RedactionRuleExceptionDto>> _exceptionsByRule = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<RedactionMarkDto>> _marksByView = new(StringComparer.Ordinal);
    /// <summary>
    /// Chat id to the view id last passed to SetActiveViewAsync; read back by
    /// GetMostRecentlyUsedViewAsync.
    /// </summary>
    private readonly Dictionary<string, string> _mruViewByChat = new(StringComparer.Ordinal);
    private readonly List<AutoRedactStringDto> _autoRedacts = new();
    /// <summary>
    /// Keys are built by ChatStringKey as chat id, a NUL character, then auto-redact string id; a
    /// key here or in the dismissed set hides that string from the unsettled list for that chat.
    /// </summary>
    private readonly HashSet<string> _appliedAutoRedactByChatString = new(StringComparer.Ordinal);
    private readonly HashSet<string> _dismissedAutoRedactByChatString = new(StringComparer.Ordinal);
    /// <summary>
    /// One counter shared by all prefixes, so on a fresh instance EnsureDefaultViewAsync yields
    /// "view-1" and a following AddRuleAsync yields "rule-2".
    /// </summary>
    private int _seq;

    /// <summary>
    /// Fixed clock used for every CreatedAt, UpdatedAt and LastActiveAt value; tests can move it
    /// between calls.
    /// </summary>
    internal DateTime Now { get; set; } = new DateTime(2026, 7, 15, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Replaces any earlier seed for the chat with a copy of the given bodies.
    /// </summary>
    public void SeedConversation(string chatId, params RedactionMessageBody[] bodies) =>
        _conversationBodiesByChat[chatId] = bodies.ToList();

    /// <summary>
    /// Holds the most recent request that passed the null check and the validation call, including
    /// every-occurrence requests that create a rule instead of a mark.
    /// </summary>
    internal ManualRedactionRequest? LastManualRedaction { get; private set; }

    /// <summary>
    /// Formats with the invariant culture so ids look the same whatever the test machine's culture
    /// is.
    /// </summary>
    private string NextId(string prefix) => prefix + "-" + (++_seq).ToString(CultureInfo.InvariantCulture);

    public Task<RedactionViewDto> EnsureDefaultViewAsync(string chatId, CancellationToken ct = default)
    {
        var views = ViewsFor(chatId);
        // The default view is the one with a null name, archived or not; renaming it means the
        // next call creates a fresh default.
        var def = views.FirstOrDefault(v => v.Name is null);
        if (def is null)
        {
            def = NewView(chatId, name: null);
            views.Add(def);
        }

        return Task.FromResult(def);
    }

    /// <summary>
    /// Returns a copy, so callers may hold the list while the fake keeps changing.
    /// </summary>
    public Task<IReadOnlyList<RedactionViewDto>> ListViewsAsync(string chatId, bool includeArchived, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<RedactionViewDto>>(ViewsFor(chatId).Where(v => includeArchived || !v.Archived).ToList());

    public Task<RedactionViewDto> CreateViewFromAsync(string chatId, string sourceViewId, string newName, CancellationToken ct = default)
    {
        // The view is created before its rules, so its id number is lower than those of the copied
        // rules.
        var view = NewView(chatId, newName, derivedFrom: sourceViewId);
        ViewsFor(chatId).Add(view);
        if (_rulesByView.TryGetValue(sourceViewId, out var srcRules))
        {
            // Each rule is copied with a new id, the new view id and fresh timestamps, keeping
            // pattern, flags and Enabled; exceptions and marks of the source view are not copied,
            // and a source with no rules leaves the new view without rules.
            _rulesByView[view.ViewId] = srcRules
                .Select(r => new RedactionRuleDto(NextId("rule"), view.ViewId, r.Pattern, r.WholeWord, r.CaseInsensitive, r.Enabled, Now, Now))
                .ToList();
        }

        return Task.FromResult(view);
    }

    public Task<RedactionViewDto> CreateBlankViewAsync(string chatId, string name, CancellationToken ct = default)
    {
        var view = NewView(chatId, name);
        ViewsFor(chatId).Add(view);
        return Task.FromResult(view);
    }

    public Task RenameViewAsync(string viewId, string newName, CancellationToken ct = default)
    {
        // Views are immutable records, so the update builds a new one and ReplaceView puts it at
        // the same list position.
        ReplaceView(viewId, v => v with { Name = newName, UpdatedAt = Now });
        return Task.CompletedTask;
    }

    public Task ArchiveViewAsync(string viewId, CancellationToken ct = default)
    {
        ReplaceView(viewId, v => v with { Archived = true, UpdatedAt = Now });
        return Task.CompletedTask;
    }

    public Task DeleteArchivedViewAsync(string viewId, CancellationToken ct = default)
    {
        foreach (var views in _viewsByChat.Values)
        {
            // Only an archived view is removed; an active view with this id is left in place. Its
            // rules and marks stay in their dictionaries.
            views.RemoveAll(v => v.ViewId == viewId && v.Archived);
        }

        return Task.CompletedTask;
    }

    public Task<RedactionViewDto?> GetMostRecentlyUsedViewAsync(string chatId, CancellationToken ct = default)
    {
        if (_mruViewByChat.TryGetValue(chatId, out var viewId))
        {
            // Returns null when the recorded view has since been archived or deleted.
            return Task.FromResult(ViewsFor(chatId).FirstOrDefault(v => v.ViewId == viewId && !v.Archived));
        }

        return Task.FromResult<RedactionViewDto?>(null);
    }

    public Task SetActiveViewAsync(string viewId, CancellationToken ct = default)
    {
        // Searches every chat for the one that owns the view; an unknown view id changes nothing.
        foreach (var (chatId, views) in _viewsByChat)
        {
            if (views.Any(v => v.ViewId == viewId))
            {
                _mruViewByChat[chatId] = viewId;
                ReplaceView(viewId, v => v with { LastActiveAt = Now, UpdatedAt = Now });
                break;
            }
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<RedactionRuleDto>> ListRulesAsync(string viewId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<RedactionRuleDto>>(RulesFor(viewId).ToList());

    public Task<RedactionRuleDto> AddRuleAsync(string viewId, string pattern, bool wholeWord, bool caseInsensitive, CancellationToken ct = default)
    {
        // New rules always start enabled.
        var rule = new RedactionRuleDto(NextId("rule"), viewId, pattern, wholeWord, caseInsensitive, Enabled: true, Now, Now);
        RulesFor(viewId).Add(rule);
        return Task.FromResult(rule);
    }

    public Task SetRuleEnabledAsync(string ruleId, bool enabled, CancellationToken ct = default)
    {
        ReplaceRule(ruleId, r => r with { Enabled = enabled, UpdatedAt = Now });
        return Task.CompletedTask;
    }

    public Task DeleteRuleAsync(string ruleId, CancellationToken ct = default)
    {
        foreach (var rules in _rulesByView.Values)
        {
            rules.RemoveAll(r => r.RuleId == ruleId);
        }

        // Dropping the rule's exception list keeps exceptions from outliving their rule.
        _exceptionsByRule.Remove(ruleId);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<RedactionRuleExceptionDto>> ListRuleExceptionsAsync(string ruleId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<RedactionRuleExceptionDto>>(ExceptionsFor(ruleId).ToList());

    public Task<RedactionRuleExceptionDto> AddRuleExceptionAsync(string ruleId, string messageId, int start, int length, CancellationToken ct = default)
    {
        // The exception stores an end offset rather than a length: start 4 with length 3 gives end
        // 7.
        var ex = new RedactionRuleExceptionDto(NextId("ex"), ruleId, messageId, start, start + length);
        ExceptionsFor(ruleId).Add(ex);
        return Task.FromResult(ex);
    }

    public Task RemoveRuleExceptionAsync(string exceptionId, CancellationToken ct = default)
    {
        foreach (var exList in _exceptionsByRule.Values)
        {
            exList.RemoveAll(e => e.ExceptionId == exceptionId);
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyDictionary<string, int>> CountRuleHitsAsync(string viewId, IReadOnlyList<RedactionMessageBody> messages, CancellationToken ct = default)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Disabled rules get no entry at all instead of a zero count.
        foreach (var rule in RulesFor(viewId).Where(r => r.Enabled))
        {
            // Counts messages, not occurrences: pattern "ab" over bodies "ab ab" and "xyz" gives
            // 1. Only Pattern and CaseInsensitive are used in the match.
            var hits = messages.Count(m => Matches(rule.Pattern, rule.CaseInsensitive, m.BodyText, m.ReplyQuoteText));
            counts[rule.RuleId] = hits;
        }

        return Task.FromResult<IReadOnlyDictionary<string, int>>(counts);
    }

    /// <summary>Returns an empty dictionary.</summary>
    public Task<IReadOnlyDictionary<string, int>> CountRuleHitsForChatAsync(string viewId, string chatId, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyDictionary<string, int>>(new Dictionary<string, int>(StringComparer.Ordinal));

    public Task<IReadOnlyList<string>> ListRuleHitMessagesAsync(string viewId, string ruleId, IReadOnlyList<RedactionMessageBody> messages, CancellationToken ct = default)
    {
        var rule = RulesFor(viewId).FirstOrDefault(r => r.RuleId == ruleId);
        // An unknown or disabled rule yields an empty list rather than an error.
        if (rule is null || !rule.Enabled)
        {
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        }

        var ids = messages
            .Where(m => Matches(rule.Pattern, rule.CaseInsensitive, m.BodyText, m.ReplyQuoteText))
            .Select(m => m.MessageId)
            .ToList();
        return Task.FromResult<IReadOnlyList<string>>(ids);
    }

    public Task<RedactionMarkDto?> AddManualRedactionAsync(ManualRedactionRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Validation runs before any state is recorded.
        RedactionSpanValidation.Validate(request);

        LastManualRedaction = request;

        // Every-occurrence requests become a rule on the view, with flags chosen by
        // EveryOccurrencePolicy from the selected text, and return no mark.
        if (request.Scope == RedactionOccurrenceScope.EveryOccurrence)
        {
            var (wholeWord, caseInsensitive) = EveryOccurrencePolicy.FlagsFor(request.SelectedText);
            var rule = new RedactionRuleDto(
                NextId("rule"),
                request.ViewId,
                request.SelectedText,
                wholeWord,
                caseInsensitive,
                Enabled: true,
                Now,
                Now);
            RulesFor(request.ViewId).Add(rule);
            return Task.FromResult<RedactionMarkDto?>(null);
        }

        // A single-span mark stores start and end: Start 10 with Length 5 gives SpanEnd 15.
        var mark = new RedactionMarkDto(
            NextId("mark"),
            "ManualSpan",
            request.ViewId,
            request.MessageId,
            request.Start,
            request.Start + request.Length,
            Now);
        MarksFor(request.ViewId).Add(mark);
        return Task.FromResult<RedactionMarkDto?>(mark);
    }

    public Task<RedactionMarkDto?> AddWholeMessageAsync(string viewId, string messageId, CancellationToken ct = default)
    {
        // Whole-message marks carry no span offsets.
        var mark = new RedactionMarkDto(NextId("mark"), "WholeMessage", viewId, messageId, null, null, Now);
        MarksFor(viewId).Add(mark);
        return Task.FromResult<RedactionMarkDto?>(mark);
    }

    public Task RemoveMarkAsync(string markId, CancellationToken ct = default)
    {
        foreach (var marks in _marksByView.Values)
        {
            marks.RemoveAll(m => m.MarkId == markId);
        }

        return Task.CompletedTask;
    }

    // -----------------------------------------------------------------
    // Fake auto-redact
    // -----------------------------------------------------------------

    public Task<IReadOnlyList<AutoRedactStringDto>> ListAutoRedactsAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<AutoRedactStringDto>>(_autoRedacts.ToList());

    /// <summary>
    /// When set, AddAutoRedactAsync returns null, stores nothing and consumes no id.
    /// </summary>
    public bool RejectAutoRedactAdds { get; set; }

    public Task<AutoRedactStringDto?> AddAutoRedactAsync(string rawPattern, bool wholeWord, bool caseInsensitive, CancellationToken ct = default)
    {
        if (RejectAutoRedactAdds)
        {
            return Task.FromResult<AutoRedactStringDto?>(null);
        }

        var dto = new AutoRedactStringDto(NextId("auto"), rawPattern, wholeWord, caseInsensitive, Now);
        _autoRedacts.Add(dto);
        return Task.FromResult<AutoRedactStringDto?>(dto);
    }

    public Task RemoveAutoRedactAsync(string stringId, CancellationToken ct = default)
    {
        _autoRedacts.RemoveAll(a => string.Equals(a.StringId, stringId, StringComparison.Ordinal));
        // Matching the NUL separator plus the full id clears applied and dismissed state for this
        // string in every chat without touching ids that merely end with the same characters.
        _appliedAutoRedactByChatString.RemoveWhere(k => k.EndsWith("\0" + stringId, StringComparison.Ordinal));
        _dismissedAutoRedactByChatString.RemoveWhere(k => k.EndsWith("\0" + stringId, StringComparison.Ordinal));
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<AutoRedactMatchDto>> FindAutoRedactMatchesAsync(string chatId, IReadOnlyList<RedactionMessageBody> messages, CancellationToken ct = default)
    {
        var hits = new List<AutoRedactMatchDto>();
        foreach (var auto in _autoRedacts)
        {
            foreach (var m in messages)
            {
                // Only the first match in each message body is reported; reply quotes are not
                // searched, and WholeWord is not consulted.
                var idx = IndexOf(m.BodyText, auto.Pattern, auto.CaseInsensitive);
                if (idx >= 0)
                {
                    // End offset is start plus pattern length, so pattern "abc" found at index 2
                    // gives 2 to 5.
                    hits.Add(new AutoRedactMatchDto(auto.StringId, m.MessageId, idx, idx + auto.Pattern.Length, "Body"));
                }
            }
        }

        return Task.FromResult<IReadOnlyList<AutoRedactMatchDto>>(hits);
    }

    public Task<IReadOnlyList<UnsettledAutoRedactMatchDto>> GetUnsettledAutoRedactMatchesAsync(string chatId, IReadOnlyList<RedactionMessageBody> messages, CancellationToken ct = default)
    {
        var hits = new List<UnsettledAutoRedactMatchDto>();
        foreach (var auto in _autoRedacts)
        {
            var key = ChatStringKey(chatId, auto.StringId);
            // Applied or dismissed strings are skipped for this chat only; other chats still see
            // them.
            if (_appliedAutoRedactByChatString.Contains(key) || _dismissedAutoRedactByChatString.Contains(key))
            {
                continue;
            }

            var msgs = _conversationBodiesByChat.TryGetValue(chatId, out var bodies) ? bodies : messages;
            // Counts messages containing the pattern at least once, not total occurrences.
            var count = msgs.Count(m => IndexOf(m.BodyText, auto.Pattern, auto.CaseInsensitive) >= 0);
            if (count > 0)
            {
                hits.Add(new UnsettledAutoRedactMatchDto(auto.StringId, auto.Pattern, auto.WholeWord, auto.CaseInsensitive, count));
            }
        }

        return Task.FromResult<IReadOnlyList<UnsettledAutoRedactMatchDto>>(hits);
    }

    public Task ApplyAutoRedactAsync(string chatId, string stringId, CancellationToken ct = default)
    {
        _appliedAutoRedactByChatString.Add(ChatStringKey(chatId, stringId));
        return Task.CompletedTask;
    }

    public Task DismissAutoRedactAsync(string chatId, string stringId, CancellationToken ct = default)
    {
        _dismissedAutoRedactByChatString.Add(ChatStringKey(chatId, stringId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The NUL separator keeps chat "a" with string "bc" distinct from chat "ab" with string "c".
    /// </summary>
    private static string ChatStringKey(string chatId, string stringId) => chatId + "\0" + stringId;

    /// <summary>
    /// Body is checked first; the reply quote is searched only when the body has no match and the
    /// quote is not null.
    /// </summary>
    private static bool Matches(string pattern, bool caseInsensitive, string body, string? replyQuote)
    {
        if (IndexOf(body, pattern, caseInsensitive) >= 0)
        {
            return true;
        }

        return replyQuote is not null && IndexOf(replyQuote, pattern, caseInsensitive) >= 0;
    }

    private static int IndexOf(string haystack, string needle, bool caseInsensitive)
    {
        // string.IndexOf returns 0 for an empty needle, so this guard keeps empty patterns from
        // matching every message.
        if (string.IsNullOrEmpty(needle))
        {
            return -1;
        }

        var cmp = caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return haystack.IndexOf(needle, cmp);
    }

    /// <summary>
    /// Each requested id gets an entry even with no marks, with whole-message false and an empty
    /// span list.
    /// </summary>
    public Task<IReadOnlyDictionary<string, EffectiveRedactionSetDto>> ResolveEffectiveRedactionsAsync(string viewId, IReadOnlyList<string> messageIds, CancellationToken ct = default)
    {
        var marks = MarksFor(viewId);
        var map = new Dictionary<string, EffectiveRedactionSetDto>(StringComparer.Ordinal);
        foreach (var id in messageIds)
        {
            var rows = marks.Where(m => m.MessageId == id).ToList();
            // When several whole-message marks exist, the first one added supplies the reported
            // mark id.
            var whole = rows.FirstOrDefault(m => m.Kind == "WholeMessage");
            var spans = rows
                .Where(m => m.Kind == "ManualSpan" && m.SpanStart is not null && m.SpanEnd is not null)
                .Select(m => new RedactionSpanDto(m.SpanStart!.Value, m.SpanEnd!.Value, "Manual", m.MarkId))
                .ToList();
            map[id] = new EffectiveRedactionSetDto(id, whole is not null, spans, whole?.MarkId);
        }

        return Task.FromResult<IReadOnlyDictionary<string, EffectiveRedactionSetDto>>(map);
    }

    /// <summary>
    /// New views start unarchived, with the three nullable fields after derivedFrom left null, and
    /// both timestamps set to Now.
    /// </summary>
    private RedactionViewDto NewView(string chatId, string? name, string? derivedFrom = null) =>
        new(NextId("view"), chatId, name, derivedFrom, null, null, null, false, Now, Now);

    /// <summary>
    /// Get-or-create: reading an unknown chat also stores an empty list for it. The three helpers
    /// below work the same way for rules, exceptions and marks.
    /// </summary>
    private List<RedactionViewDto> ViewsFor(string chatId) =>
        _viewsByChat.TryGetValue(chatId, out var l) ? l : _viewsByChat[chatId] = new List<RedactionViewDto>();

    private List<RedactionRuleDto> RulesFor(string viewId) =>
        _rulesByView.TryGetValue(viewId, out var l) ? l : _rulesByView[viewId] = new List<RedactionRuleDto>();

    private List<RedactionRuleExceptionDto> ExceptionsFor(string ruleId) =>
        _exceptionsByRule.TryGetValue(ruleId, out var l) ? l : _exceptionsByRule[ruleId] = new List<RedactionRuleExceptionDto>();

    private List<RedactionMarkDto> MarksFor(string viewId) =>
        _marksByView.TryGetValue(viewId, out var l) ? l : _marksByView[viewId] = new List<RedactionMarkDto>();

    /// <summary>
    /// Scans chats in dictionary order and stops at the first matching view; an unknown id is
    /// ignored.
    /// </summary>
    private void ReplaceView(string viewId, Func<RedactionViewDto, RedactionViewDto> update)
    {
        foreach (var views in _viewsByChat.Values)
        {
            var idx = views.FindIndex(v => v.ViewId == viewId);
            if (idx >= 0)
            {
                views[idx] = update(views[idx]);
                return;
            }
        }
    }

    /// <summary>
    /// Same scan-and-replace as ReplaceView, over the per-view rule lists; an unknown rule id is
    /// ignored.
    /// </summary>
    private void ReplaceRule(string ruleId, Func<RedactionRuleDto, RedactionRuleDto> update)
    {
        foreach (var rules in _rulesByView.Values)
        {
            var idx = rules.FindIndex(r => r.RuleId == ruleId);
            if (idx >= 0)
            {
                rules[idx] = update(rules[idx]);
                return;
            }
        }
    }
}
