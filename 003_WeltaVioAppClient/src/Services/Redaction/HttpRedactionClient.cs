/*
 * Client-side redaction operations that turn each call into a typed request object, send it to a
 * fixed path through the one shared transport, and hand back a single field of the typed response.
 * Calls that return nothing hand the transport's task straight back, so errors surface only when
 * the caller awaits. Calls that take message bodies first flatten them with ToScannable. The
 * manual-redaction entry point validates its request and then either files the selection as a rule
 * through AddRuleAsync or sends it as a single span. The only state is the transport reference,
 * set once at construction and read by every call.
 */
using WeltaVio.Core.IPC.Messages.Requests.Redaction;
using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>
/// HTTP implementation of <see cref="IRedactionClient"/>.
/// Delegates transport to <see cref="RedactionRpcTransport"/>.
/// </summary>
internal sealed class HttpRedactionClient : IRedactionClient
{
    /// <summary>
    /// Set once in the constructor and never reassigned; every public method sends through it.
    /// </summary>
    private readonly RedactionRpcTransport _transport;

    internal HttpRedactionClient(RedactionRpcTransport transport)
    {
        // Rejecting null here makes a missing transport fail at construction instead of on the
        // first request.
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    // ---------- Views ----------

    public async Task<RedactionViewDto> EnsureDefaultViewAsync(string chatId, CancellationToken ct = default)
    {
        // ConfigureAwait(false) lets the continuation run on any thread, since it only reads the
        // View property off the response.
        var resp = await _transport.SendAsync<EnsureDefaultViewRequest, RedactionViewResponse>(
            "/api/redaction/views/ensure-default",
            new EnsureDefaultViewRequest { ChatId = chatId },
            ct).ConfigureAwait(false);
        return resp.View;
    }

    public async Task<IReadOnlyList<RedactionViewDto>> ListViewsAsync(
        string chatId,
        bool includeArchived,
        CancellationToken ct = default)
    {
        // The response's list is returned as is, with no copy. The includeArchived flag is only
        // forwarded; any filtering happens on the receiving side.
        var resp = await _transport.SendAsync<ListViewsRequest, ListViewsResponse>(
            "/api/redaction/views/list",
            new ListViewsRequest { ChatId = chatId, IncludeArchived = includeArchived },
            ct).ConfigureAwait(false);
        return resp.Views;
    }

    public async Task<RedactionViewDto> CreateViewFromAsync(
        string chatId,
        string sourceViewId,
        string newName,
        CancellationToken ct = default)
    {
        var resp = await _transport.SendAsync<CreateViewFromRequest, RedactionViewResponse>(
            "/api/redaction/views/create-from",
            new CreateViewFromRequest
            {
                ChatId = chatId,
                SourceViewId = sourceViewId,
                NewName = newName,
            },
            ct).ConfigureAwait(false);
        return resp.View;
    }

    public async Task<RedactionViewDto> CreateBlankViewAsync(
        string chatId,
        string name,
        CancellationToken ct = default)
    {
        var resp = await _transport.SendAsync<CreateBlankViewRequest, RedactionViewResponse>(
            "/api/redaction/views/create-blank",
            new CreateBlankViewRequest { ChatId = chatId, Name = name },
            ct).ConfigureAwait(false);
        return resp.View;
    }

    /// <summary>
    /// Expression-bodied with no await: the transport's task is returned directly, and its empty
    /// response is dropped because Task&lt;T&gt; converts to Task. Exceptions from sending
    /// therefore reach the caller only when it awaits the returned task.
    /// </summary>
    public Task RenameViewAsync(string viewId, string newName, CancellationToken ct = default)
        => _transport.SendAsync<RenameViewRequest, EmptyRedactionResponse>(
            "/api/redaction/views/rename",
            new RenameViewRequest { ViewId = viewId, NewName = newName },
            ct);

    public Task ArchiveViewAsync(string viewId, CancellationToken ct = default)
        => _transport.SendAsync<ArchiveViewRequest, EmptyRedactionResponse>(
            "/api/redaction/views/archive",
            new ArchiveViewRequest { ViewId = viewId },
            ct);

    public Task DeleteArchivedViewAsync(string viewId, CancellationToken ct = default)
        => _transport.SendAsync<DeleteArchivedViewRequest, EmptyRedactionResponse>(
            "/api/redaction/views/delete",
            new DeleteArchivedViewRequest { ViewId = viewId },
            ct);

    /// <summary>
    /// The return type is nullable, and resp.View is passed through unchanged, so a null from the
    /// response reaches the caller as null.
    /// </summary>
    public async Task<RedactionViewDto?> GetMostRecentlyUsedViewAsync(string chatId, CancellationToken ct = default)
    {
        var resp = await _transport.SendAsync<GetMostRecentlyUsedViewRequest, GetMostRecentlyUsedViewResponse>(
            "/api/redaction/views/mru",
            new GetMostRecentlyUsedViewRequest { ChatId = chatId },
            ct).ConfigureAwait(false);
        return resp.View;
    }

    /// <summary>
    /// Although the method is named SetActive, it sends a MarkViewAsActiveRequest to the
    /// mark-active path, carrying only the view id.
    /// </summary>
    public Task SetActiveViewAsync(string viewId, CancellationToken ct = default)
        => _transport.SendAsync<MarkViewAsActiveRequest, EmptyRedactionResponse>(
            "/api/redaction/views/mark-active",
            new MarkViewAsActiveRequest { ViewId = viewId },
            ct);

    // ---------- Rules ----------

    public async Task<IReadOnlyList<RedactionRuleDto>> ListRulesAsync(
        string viewId,
        CancellationToken ct = default)
    {
        var resp = await _transport.SendAsync<ListRulesRequest, ListRulesResponse>(
            "/api/redaction/rules/list",
            new ListRulesRequest { ViewId = viewId },
            ct).ConfigureAwait(false);
        return resp.Rules;
    }

    /// <summary>
    /// Pattern and both flags are forwarded unchanged. AddManualRedactionAsync also calls this
    /// method, with flags computed from the selected text.
    /// </summary>
    public async Task<RedactionRuleDto> AddRuleAsync(
        string viewId,
        string pattern,
        bool wholeWord,
        bool caseInsensitive,
        CancellationToken ct = default)
    {
        var resp = await _transport.SendAsync<AddRuleRequest, RedactionRuleResponse>(
            "/api/redaction/rules/add",
            new AddRuleRequest
            {
                ViewId = viewId,
                Pattern = pattern,
                WholeWord = wholeWord,
                CaseInsensitive = caseInsensitive,
            },
            ct).ConfigureAwait(false);
        return resp.Rule;
    }

    public Task SetRuleEnabledAsync(string ruleId, bool enabled, CancellationToken ct = default)
        => _transport.SendAsync<SetRuleEnabledRequest, EmptyRedactionResponse>(
            "/api/redaction/rules/set-enabled",
            new SetRuleEnabledRequest { RuleId = ruleId, Enabled = enabled },
            ct);

    public Task DeleteRuleAsync(string ruleId, CancellationToken ct = default)
        => _transport.SendAsync<DeleteRuleRequest, EmptyRedactionResponse>(
            "/api/redaction/rules/delete",
            new DeleteRuleRequest { RuleId = ruleId },
            ct);

    public async Task<IReadOnlyList<RedactionRuleExceptionDto>> ListRuleExceptionsAsync(
        string ruleId,
        CancellationToken ct = default)
    {
        var resp = await _transport.SendAsync<ListRuleExceptionsRequest, ListRuleExceptionsResponse>(
            "/api/redaction/rules/exceptions/list",
            new ListRuleExceptionsRequest { RuleId = ruleId },
            ct).ConfigureAwait(false);
        return resp.Exceptions;
    }

    /// <summary>
    /// Start and Length are forwarded without any check here. Only the manual-redaction path runs
    /// RedactionSpanValidation.
    /// </summary>
    public async Task<RedactionRuleExceptionDto> AddRuleExceptionAsync(
        string ruleId,
        string messageId,
        int start,
        int length,
        CancellationToken ct = default)
    {
        var resp = await _transport.SendAsync<AddRuleExceptionRequest, RedactionRuleExceptionResponse>(
            "/api/redaction/rules/exceptions/add",
            new AddRuleExceptionRequest
            {
                RuleId = ruleId,
                MessageId = messageId,
                Start = start,
                Length = length,
            },
            ct).ConfigureAwait(false);
        return resp.Exception;
    }

    public Task RemoveRuleExceptionAsync(string exceptionId, CancellationToken ct = default)
        => _transport.SendAsync<RemoveRuleExceptionRequest, EmptyRedactionResponse>(
            "/api/redaction/rules/exceptions/remove",
            new RemoveRuleExceptionRequest { ExceptionId = exceptionId },
            ct);

    public async Task<IReadOnlyDictionary<string, int>> CountRuleHitsAsync(
        string viewId,
        IReadOnlyList<RedactionMessageBody> messages,
        CancellationToken ct = default)
    {
        // ToScannable runs while the request object is built, so a null messages list throws
        // ArgumentNullException before anything is sent.
        var resp = await _transport.SendAsync<CountRuleHitsRequest, CountRuleHitsResponse>(
            "/api/redaction/rules/count-hits",
            new CountRuleHitsRequest
            {
                ViewId = viewId,
                Messages = ToScannable(messages),
            },
            ct).ConfigureAwait(false);
        return resp.HitsByRuleId;
    }

    public async Task<IReadOnlyDictionary<string, int>> CountRuleHitsForChatAsync(
        string viewId,
        string chatId,
        CancellationToken ct = default)
    {
        // Unlike CountRuleHitsAsync, no message bodies are sent: only the view and chat ids
        // travel, and the counts come back keyed by rule id.
        var resp = await _transport.SendAsync<CountRuleHitsForChatRequest, CountRuleHitsForChatResponse>(
            "/api/redaction/rules/count-for-chat",
            new CountRuleHitsForChatRequest
            {
                ViewId = viewId,
                ChatId = chatId,
            },
            ct).ConfigureAwait(false);
        return resp.HitsByRuleId;
    }

    public async Task<IReadOnlyList<string>> ListRuleHitMessagesAsync(
        string viewId,
        string ruleId,
        IReadOnlyList<RedactionMessageBody> messages,
        CancellationToken ct = default)
    {
        // Sends the same scannable shape as CountRuleHitsAsync, plus one rule id. Only message ids
        // come back, not spans.
        var resp = await _transport.SendAsync<ListRuleHitMessagesRequest, ListRuleHitMessagesResponse>(
            "/api/redaction/rules/hit-messages",
            new ListRuleHitMessagesRequest
            {
                ViewId = viewId,
                RuleId = ruleId,
                Messages = ToScannable(messages),
            },
            ct).ConfigureAwait(false);
        return resp.MessageIds;
    }

    // ---------- Marks ----------

    public async Task<RedactionMarkDto?> AddManualRedactionAsync(
        ManualRedactionRequest request,
        CancellationToken ct = default)
    {
        // The null check comes first so RedactionSpanValidation.Validate never receives a null
        // request.
        ArgumentNullException.ThrowIfNull(request);
        // Validation runs before the scope branch, so the Start/Length checks apply even when the
        // selection becomes a rule.
        RedactionSpanValidation.Validate(request);

        // Only EveryOccurrence takes the rule path. Every other scope value falls through to the
        // single-span request below.
        if (request.Scope == RedactionOccurrenceScope.EveryOccurrence)
        {
            // "Every occurrence" is a promotion of the literal text into
            // a rule. The flags decide whether the rule is matched with
            // word-boundary / case-insensitive logic; see EveryOccurrencePolicy.
            var (isWordLike, hasCasedChar) = EveryOccurrencePolicy.FlagsFor(request.SelectedText);
            // On this path SelectedText, not the Start/Length span, becomes the pattern. The rule
            // is added to request.ViewId, and ChatId and MessageId are not used. The rule DTO
            // returned by AddRuleAsync is discarded.
            await AddRuleAsync(
                viewId: request.ViewId,
                pattern: request.SelectedText,
                wholeWord: isWordLike,
                caseInsensitive: hasCasedChar,
                ct).ConfigureAwait(false);
            // Return null so the caller knows the redaction was folded into
            // a rule rather than minted as a standalone mark.
            return null;
        }

        // All other scopes go through AddManualSpan.
        var resp = await _transport.SendAsync<AddManualSpanRequest, RedactionMarkResponse>(
            "/api/redaction/marks/add-span",
            new AddManualSpanRequest
            {
                ViewId = request.ViewId,
                MessageId = request.MessageId,
                Start = request.Start,
                Length = request.Length,
            },
            ct).ConfigureAwait(false);
        return resp.Mark;
    }

    public async Task<RedactionMarkDto> AddWholeMessageAsync(
        string viewId,
        string messageId,
        CancellationToken ct = default)
    {
        // Marks the whole message rather than a span, so there is no Start/Length and no
        // validation step before sending.
        var resp = await _transport.SendAsync<AddWholeMessageRequest, RedactionMarkResponse>(
            "/api/redaction/marks/add-whole-message",
            new AddWholeMessageRequest { ViewId = viewId, MessageId = messageId },
            ct).ConfigureAwait(false);
        return resp.Mark;
    }

    public Task RemoveMarkAsync(string markId, CancellationToken ct = default)
        => _transport.SendAsync<RemoveMarkRequest, EmptyRedactionResponse>(
            "/api/redaction/marks/remove",
            new RemoveMarkRequest { MarkId = markId },
            ct);

    // ---------- Auto-redacts ----------

    public async Task<IReadOnlyList<AutoRedactStringDto>> ListAutoRedactsAsync(CancellationToken ct = default)
    {
        // The request has no fields, so the list is not scoped to any chat or view.
        var resp = await _transport.SendAsync<ListAutoRedactsRequest, ListAutoRedactsResponse>(
            "/api/redaction/auto-redacts/list",
            new ListAutoRedactsRequest(),
            ct).ConfigureAwait(false);
        return resp.AutoRedacts;
    }

    public async Task<AutoRedactStringDto> AddAutoRedactAsync(
        string rawPattern,
        bool wholeWord,
        bool caseInsensitive,
        CancellationToken ct = default)
    {
        // The pattern is forwarded as given in rawPattern. The flags are chosen by the caller
        // here, unlike the manual every-occurrence path, which derives them from the text.
        var resp = await _transport.SendAsync<AddAutoRedactRequest, AutoRedactStringResponse>(
            "/api/redaction/auto-redacts/add",
            new AddAutoRedactRequest
            {
                RawPattern = rawPattern,
                WholeWord = wholeWord,
                CaseInsensitive = caseInsensitive,
            },
            ct).ConfigureAwait(false);
        return resp.AutoRedact;
    }

    public Task RemoveAutoRedactAsync(string stringId, CancellationToken ct = default)
        => _transport.SendAsync<RemoveAutoRedactRequest, EmptyRedactionResponse>(
            "/api/redaction/auto-redacts/remove",
            new RemoveAutoRedactRequest { StringId = stringId },
            ct);

    public async Task<IReadOnlyList<AutoRedactMatchDto>> FindAutoRedactMatchesAsync(
        string chatId,
        IReadOnlyList<RedactionMessageBody> messages,
        CancellationToken ct = default)
    {
        // The chat id travels alongside the scannable bodies, and matches come back as a flat list
        // rather than keyed by message.
        var resp = await _transport.SendAsync<FindAutoRedactMatchesInChatRequest, AutoRedactMatchesResponse>(
            "/api/redaction/auto-redacts/find-matches",
            new FindAutoRedactMatchesInChatRequest
            {
                ChatId = chatId,
                Messages = ToScannable(messages),
            },
            ct).ConfigureAwait(false);
        return resp.Matches;
    }

    public async Task<IReadOnlyList<UnsettledAutoRedactMatchDto>> GetUnsettledAutoRedactMatchesAsync(
        string chatId,
        IReadOnlyList<RedactionMessageBody> messages,
        CancellationToken ct = default)
    {
        // ScanWholeConversation is always true from this client, whatever messages the caller
        // passes in.
        var resp = await _transport.SendAsync<GetUnsettledAutoRedactMatchesRequest, UnsettledAutoRedactMatchesResponse>(
            "/api/redaction/auto-redacts/get-unsettled-matches",
            new GetUnsettledAutoRedactMatchesRequest
            {
                ChatId = chatId,
                Messages = ToScannable(messages),
                ScanWholeConversation = true,
            },
            ct).ConfigureAwait(false);
        return resp.Unsettled;
    }

    /// <summary>
    /// Apply and Dismiss send the same chat and string id pair to different paths, and neither
    /// returns data.
    /// </summary>
    public Task ApplyAutoRedactAsync(string chatId, string stringId, CancellationToken ct = default)
        => _transport.SendAsync<ApplyAutoRedactToChatRequest, EmptyRedactionResponse>(
            "/api/redaction/auto-redacts/apply",
            new ApplyAutoRedactToChatRequest { ChatId = chatId, StringId = stringId },
            ct);

    public Task DismissAutoRedactAsync(string chatId, string stringId, CancellationToken ct = default)
        => _transport.SendAsync<DismissAutoRedactForChatRequest, EmptyRedactionResponse>(
            "/api/redaction/auto-redacts/dismiss",
            new DismissAutoRedactForChatRequest { ChatId = chatId, StringId = stringId },
            ct);

    // ---------- Resolver ----------

    public async Task<IReadOnlyDictionary<string, EffectiveRedactionSetDto>> ResolveEffectiveRedactionsAsync(
        string viewId,
        IReadOnlyList<string> messageIds,
        CancellationToken ct = default)
    {
        // ToList copies messageIds into a new list in the same order. A null messageIds throws
        // ArgumentNullException from ToList before the request is sent.
        var resp = await _transport.SendAsync<ResolveEffectiveRedactionsRequest, EffectiveRedactionsResponse>(
            "/api/redaction/resolve",
            new ResolveEffectiveRedactionsRequest
            {
                ViewId = viewId,
                MessageIds = messageIds.ToList(),
            },
            ct).ConfigureAwait(false);
        return resp.RedactionsByMessageId;
    }

    // ---------- Helpers ----------

    /// <summary>
    /// Maps the given message bodies to the wire DTO shape.
    /// </summary>
    private static List<AutoRedactScannableMessageDto> ToScannable(
        IReadOnlyList<RedactionMessageBody> messages)
    {
        // This throws ArgumentNullException for a null list, so each calling scan method fails
        // before reaching the transport.
        ArgumentNullException.ThrowIfNull(messages);
        // The capacity is preset to the input count, because exactly one DTO is added per message.
        var result = new List<AutoRedactScannableMessageDto>(messages.Count);
        // Order is preserved: for example, bodies for messages m1 and m2 give a two-item list with
        // m1 first, then m2.
        foreach (var m in messages)
        {
            // ReplyQuoteText is copied as is, so a message with no quote context goes out with a
            // null or empty quote field.
            result.Add(new AutoRedactScannableMessageDto(m.MessageId, m.BodyText, m.ReplyQuoteText));
        }
        // A new list is returned on every call, so the caller's input list is never aliased into
        // the request.
        return result;
    }
}
