/*
 * Serves the chat, message, search, contact and attachment query endpoints by turning each request
 * into repository, resolver or thumbnail-service calls and wrapping the outcome in a response DTO
 * through HandlerInvoker.RunAsync. Each handler computes its validation error before RunAsync.
 * Where dates matter, it also resolves the entitlement cutoff through ResolveCutoff at that point
 * and passes it into the query as WindowStart, Filter.StartDate or an explicit cutoff, often
 * echoing it back as EffectiveWindowStart. Chat lists and message search detect a further page
 * from an extra returned row. Message pages are cached per device and client type. Missing items
 * leave the delegate by throwing a prebuilt 404 envelope.
 */
using System.Diagnostics;
using WeltaVio.Core.IPC.Messages;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Dtos;
using WeltaVio.Service.Caching;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;
using WeltaVio.Service.Services;
using WeltaVio.Service.Thumbnails;
using WeltaVio.Service.Extensions;

namespace WeltaVio.Service.IPC.Handlers;

/// <summary>
/// Request handlers for the message query endpoints: chats / messages / search / attachments.
/// Keeps <c>Program.cs</c> thin.
/// </summary>
internal static class MessageQueryHandlers
{
    /// <summary>
    /// Upper bound on the page size accepted by the paged query endpoints.
    /// </summary>
    private static readonly int MaxPageSize = 3000;

    /// <summary>
    /// Empty summary overrides for the non-webapp path.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptySummaryOverrides =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Returns one chat by id. A blank ChatId becomes the validation error handed to RunAsync, and
    /// no entitlement window is applied in this handler.
    /// </summary>
    public static Task<IResult> GetChatById(GetChatByIdRequest request,
        IMessageQueryRepository repository, ILogger<Program> logger, HttpContext ctx, CancellationToken cancellationToken)
    {
        var validationError = string.IsNullOrWhiteSpace(request.ChatId)
            ? HandlerHelpers.ValidationError("ChatId is required")
            : null;

        return HandlerInvoker.RunAsync<GetChatByIdResponse>(logger, "GetChatById", validationError, async () =>
        {
            var chat = await repository.GetChatByIdAsync(request, cancellationToken);
            if (chat == null)
            {
                // The 404 is thrown rather than returned because the delegate's return type is the
                // success response, so the prebuilt result has to leave through the exception.
                throw new PreBuiltResultException(NotFoundEnvelope($"Chat '{request.ChatId}' not found"));
            }

            return new GetChatByIdResponse { Success = true, Chat = chat };
        }, cancellationToken);
    }

    /// <summary>
    /// Returns one page of chats, optionally with a total count and each chat's message texts. On
    /// the first page it also returns the number and earliest date of chats outside the entitlement
    /// window. No client cutoff is passed to ResolveCutoff, so the window is set by the entitlement
    /// alone.
    /// </summary>
    public static Task<IResult> GetChats(GetChatsRequest request,
        IMessageQueryRepository repository, IDeviceContextAccessor deviceContext,
        WeltaVio.Core.Entitlements.IEntitlementService entitlements, ILogger<Program> logger, HttpContext ctx, CancellationToken cancellationToken)
    {
        // #2689 Phase 2 sub-issue A: apply the entitlement clamp before any SQL.
        var windowStart = ResolveCutoff(clientCutoff: default, entitlements, logger, "GetChats");
        // Overwrites any WindowStart the client sent. ClonePageRequest copies this value and the
        // count requests take windowStart directly, so the page and every count use the same
        // boundary.
        request.WindowStart = windowStart;

        return HandlerInvoker.RunAsync<GetChatsResponse>(logger, "GetChats", null, async () =>
        {
            // Out-of-range sizes are replaced with the maximum rather than rejected: PageSize 0,
            // -5 or 5000 all become 3000, while 50 stays 50.
            var pageSize = request.PageSize > 0 && request.PageSize <= MaxPageSize
                ? request.PageSize
                : MaxPageSize;

            // The repository over-fetches by 1 so we can detect whether another page exists without a
            // second COUNT query; the page size stays the one PageIndex counts in.
            var pageRequest = ClonePageRequest(request, pageSize);

            // The page query is started but not awaited yet, so it runs alongside the count
            // queries started below; every task is awaited further down.
            var chatsTask = repository.GetChats(pageRequest, cancellationToken);
            Task<int>? countTask = null;
            if (request.IncludeTotalCount)
            {
                // The total count uses the same filters and window as the page query, so
                // TotalCount and PageCount describe the same set the pages are cut from.
                var countRequest = new GetChatCountRequest
                {
                    SearchFilter = request.SearchFilter,
                    ExcludeFullyDeletedChats = request.ExcludeFullyDeletedChats,
                    ExcludeUnknown = request.ExcludeUnknown,
                    SearchScope = request.SearchScope,
                    WindowStart = windowStart
                };
                countTask = repository.GetChatCountAsync(countRequest, cancellationToken);
            }

            // First page only: fire window-aware complement COUNT + earliest-row scan in
            // parallel. Drives the client's "X chats outside this window" banner.
            // Skipped when windowStart is null or on follow-up pages.
            Task<int>? dormantCountTask = null;
            Task<DateTime?>? earliestDormantTask = null;
            if (windowStart.HasValue && IsFirstPage(request))
            {
                // Same filters and window as the total count but with InvertWindow set, so the
                // count and the earliest date cover the chats the window excludes.
                var dormantRequest = new GetChatCountRequest
                {
                    SearchFilter = request.SearchFilter,
                    ExcludeFullyDeletedChats = request.ExcludeFullyDeletedChats,
                    ExcludeUnknown = request.ExcludeUnknown,
                    SearchScope = request.SearchScope,
                    WindowStart = windowStart,
                    InvertWindow = true
                };
                dormantCountTask = repository.GetChatCountAsync(dormantRequest, cancellationToken);
                earliestDormantTask = repository.GetEarliestChatDateAsync(dormantRequest, cancellationToken);
            }

            var chats = await chatsTask;
            // Example: with pageSize 50, 51 returned rows gives hasMore true and RemoveRange(50,
            // 1) trims the list back to 50; 50 or fewer rows means no further page.
            bool hasMore = chats.Count > pageSize;
            if (hasMore)
            {
                chats.RemoveRange(pageSize, chats.Count - pageSize);
            }

            // Without IncludeTotalCount both keep these defaults, so the response reports
            // TotalCount 0 and PageCount 1 and the client has only HasMore to go on.
            int totalCount = 0;
            int pageCount = 1;
            if (countTask != null)
            {
                totalCount = await countTask;
                // Example: 101 chats at pageSize 50 gives ceil(2.02) = 3 pages; a total of 0 still
                // reports one page.
                pageCount = totalCount == 0 ? 1 : (int)Math.Ceiling(totalCount / (double)pageSize);
            }

            // Runs after trimming, so the extra probe row never costs a text lookup.
            if (request.IncludeMessageTexts && chats.Count > 0)
            {
                chats = await PopulateMessageTextsAsync(chats, repository, deviceContext, windowStart, cancellationToken);
            }

            // The dormant tasks are awaited only if they were started; otherwise the response
            // carries 0 and null.
            return new GetChatsResponse
            {
                Success = true,
                Chats = chats,
                PageIndex = request.PageIndex,
                PageCount = pageCount,
                TotalCount = totalCount,
                HasMore = hasMore,
                DormantCount = dormantCountTask != null ? await dormantCountTask : 0,
                EarliestDormantDate = earliestDormantTask != null ? await earliestDormantTask : null
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Fills <c>MessageTexts</c> for every chat in the page from
    /// <c>IMessageQueryRepository.GetMessageContentForChatAsync</c> within the window, skipping blank texts.
    /// Returns the list unchanged when no device is selected.
    /// </summary>
    private static async Task<List<ChatDto>> PopulateMessageTextsAsync(
        List<ChatDto> chats,
        IMessageQueryRepository repository,
        IDeviceContextAccessor deviceContext,
        DateTime? windowStart,
        CancellationToken cancellationToken)
    {
        var deviceUdid = deviceContext.Current?.Device.Udid;
        // The ChatDto objects are changed in place and the same list instance is returned, so with
        // no device the caller simply gets its input back.
        if (string.IsNullOrWhiteSpace(deviceUdid)) return chats;
        foreach (var chat in chats)
        {
            // One repository call per chat, awaited in turn, so the number of queries equals the
            // number of chats in the page.
            var pairs = await repository.GetMessageContentForChatAsync(
                deviceUdid, chat.ChatId, cancellationToken, windowStart).ConfigureAwait(false);
            // Only the second item of each returned pair is kept. Null, empty or whitespace texts
            // are dropped, and an empty list is assigned when nothing remains.
            chat.MessageTexts = pairs.Select(p => p.Item2).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        }
        return chats;
    }

    /// <summary>
    /// True when the request is at the top of the chat list — i.e. <c>PageIndex == 0</c> and
    /// no keyset cursor is set. Used to run the dormant COUNT / earliest-date queries only on
    /// the first page.
    /// </summary>
    private static bool IsFirstPage(GetChatsRequest request)
    {
        // Page index 0 with a keyset cursor still counts as a follow-up page, so both cursor
        // fields must be empty as well.
        return request.PageIndex == 0
               && string.IsNullOrEmpty(request.AfterChatId)
               && string.IsNullOrEmpty(request.AfterName);
    }

    /// <summary>
    /// <c>GetChatsRequest</c>-typed shallow copy with the repo-relevant fields echoed and a
    /// custom page size.
    /// </summary>
    private static GetChatsRequest ClonePageRequest(GetChatsRequest source, int pageSize) =>
        new()
        {
            SortBy = source.SortBy,
            SearchFilter = source.SearchFilter,
            WhereClause = source.WhereClause,
            PageSize = pageSize,
            PageIndex = source.PageIndex,
            ExcludeFullyDeletedChats = source.ExcludeFullyDeletedChats,
            ExcludeUnknown = source.ExcludeUnknown,
            SearchScope = source.SearchScope,
            BeforeDate = source.BeforeDate,
            WindowStart = source.WindowStart,
            AfterChatId = source.AfterChatId,
            AfterName = source.AfterName,
            IncludeTotalCount = source.IncludeTotalCount,
            IncludeMessageTexts = source.IncludeMessageTexts
        };

    /// <summary>
    /// Returns one page of messages for a chat, shaped for the calling client, and caches the
    /// finished response. ApplyWindow writes the clamped start into request.Filter before RunAsync,
    /// so the cache key, the page query and the count query all see the same window. A cache hit
    /// returns early and skips every query, timer and log below.
    /// </summary>
    public static Task<IResult> GetMessages(GetMessagesRequest request,
        IMessageQueryRepository repository, IClientTypeContextAccessor clientType, IDeviceContextAccessor deviceContext,
        IMessagePageCache pageCache,
        WeltaVio.Core.Entitlements.IEntitlementService entitlements, ILogger<Program> logger, HttpContext ctx, CancellationToken cancellationToken)
    {
        // PageSize is checked against MaxPageSize here rather than replaced as in GetChats; it is
        // also the divisor for PageCount below.
        var validationError = string.IsNullOrWhiteSpace(request.ChatId)
            ? HandlerHelpers.ValidationError("ChatId is required")
            : HandlerHelpers.ValidatePageSize(request.PageSize, MaxPageSize);

        // #2689 Phase 2 sub-issue A: apply the entitlement clamp to the request's
        // existing Filter.StartDate before any cache lookup or SQL.
        var effectiveWindowStart = ApplyWindow(request, entitlements, logger);

        return HandlerInvoker.RunAsync<GetMessagesResponse>(logger, "GetMessages", validationError,
        async () =>
        {
            // The request passed in already carries the clamped StartDate. The device id and the
            // webapp flag are inputs too, because the stored response differs by client type:
            // webapp responses are denormalized and stripped of sender photos.
            var cacheKey = MessagePageCache.BuildKey(
                request,
                deviceContext.Current?.Device.Udid,
                clientType.Current?.IsWebAppClient == true);
            // A hit returns the stored response object itself, including the EffectiveWindowStart
            // it was cached with.
            if (pageCache.TryGet(cacheKey, out var cached) && cached is not null)
            {
                return cached;
            }

            // Page and count queries are started together and timed as one stage.
            var queryTimer = Stopwatch.StartNew();
            var messagesTask    = repository.GetMessagesForChatAsync(request, cancellationToken);
            var countTask       = repository.GetMessageCountForChatAsync(request, cancellationToken);

            // WhenAll lets both queries run together and surfaces a failure from either; the two
            // awaits after it only read results that are already complete.
            await Task.WhenAll(messagesTask, countTask);

            var messages    = await messagesTask;
            var totalCount  = await countTask;
            // Example: 250 messages at PageSize 100 gives ceil(2.5) = 3 pages; 0 messages still
            // gives one page.
            var pageCount   = totalCount == 0 ? 1 : (int)Math.Ceiling(totalCount / (double)request.PageSize);
            queryTimer.Stop();

            // Tapback break-out: when the renderer requests per-reaction
            // details, issue a single batch query for the parent rows we just fetched and
            // attach the results to each DTO.
            IReadOnlyDictionary<string, IReadOnlyList<ReactionDetail>>? detailsByParent = null;
            // Only messages with an IosGuid can be parents. If none has one, the details query is
            // skipped and detailsByParent stays null.
            if (request.LoadReactionDetails)
            {
                var parentGuids = messages
                    .Where(m => !string.IsNullOrEmpty(m.IosGuid))
                    .Select(m => m.IosGuid!)
                    .ToList();
                if (parentGuids.Count > 0)
                {
                    detailsByParent = await repository.GetReactionDetailsForMessagesAsync(
                        parentGuids, cancellationToken);
                }
            }

            // Batch query for the per-kind reaction count pills, timed separately.
            var pillsTimer = Stopwatch.StartNew();
            // Pills are looked up for the rows as fetched, before any webapp denormalization, and
            // come back keyed by MessageId.
            var pillsByMessage = await repository.GetReactionPillsForMessagesAsync(
                messages, cancellationToken);
            pillsTimer.Stop();

            // Webapp loads get the denormalized reaction projection together with
            // the per-target summary overrides and the per-sender overrides.
            var isWebAppClient = clientType.Current?.IsWebAppClient == true;
            IReadOnlyList<MessageData> pageMessages = messages;
            // Non-webapp clients share the empty dictionary, so every override lookup below misses
            // and each DTO gets null overrides.
            var summaryOverrides                  = EmptySummaryOverrides;
            IReadOnlyDictionary<string, string> senderSummaryOverrides = EmptySummaryOverrides;
            // Denormalize can supply a different message list, and the DTOs below are built from
            // it. The pill and detail dictionaries still come from the fetched rows and are
            // matched by MessageId and IosGuid.
            if (isWebAppClient)
            {
                var denormalized = ReactionDenormalizer.Denormalize(messages);
                pageMessages = denormalized.Messages;
                summaryOverrides       = denormalized.SummaryOverrides;
                senderSummaryOverrides = denormalized.SenderSummaryOverrides;
            }

            var mapTimer = Stopwatch.StartNew();
            var messageDtos = pageMessages.Select(m =>
            {
                IReadOnlyList<ReactionDetail>?                          details     = null;
                IReadOnlyDictionary<string, byte[]>?                    pills       = null;
                string? summaryOverride = null,
                        senderOverride = null;
                // Each lookup that misses leaves its value null, so MapMessageToDto receives null
                // for absent details, pills or overrides.
                if (detailsByParent != null
                    && !string.IsNullOrEmpty(m.IosGuid)
                    && detailsByParent.TryGetValue(m.IosGuid!, out var d))
                {
                    details = d;
                }
                if (pillsByMessage.TryGetValue(m.MessageId, out var p))
                {
                    pills = p;
                }
                summaryOverrides.TryGetValue(m.MessageId, out summaryOverride);
                senderSummaryOverrides.TryGetValue(m.MessageId, out senderOverride);
                return DtoMappers.MapMessageToDto(m, details, pills, summaryOverride, senderOverride);
            }).ToList();
            mapTimer.Stop();

            // WebApp clients get the messages with inline sender photos stripped.
            var dtos = messageDtos;
            if (isWebAppClient)
            {
                // Stripping runs on the mapped DTOs and falls outside the mapping timer. The debug
                // line counts rows that still reference a sender through SenderContactId.
                dtos = SenderPhotoStripper.StripSenderPhotos(messageDtos).ToList();
                var withSenderRef = dtos.Count(m => m.SenderContactId != null);
                logger.LogDebug(
                    "[#2546] Stripped inline sender photos for WebApp client: chatId={ChatId} rows={Rows} withSenderRef={WithSenderRef}",
                    request.ChatId, dtos.Count, withSenderRef);
            }

            // rows counts the messages as fetched, before denormalization. queryMs covers both
            // concurrent queries plus the page count arithmetic.
            logger.LogInformation(
                "[PERF-2117] GetMessages handler: chatId={ChatId} pageIndex={PageIndex} rows={Rows} queryMs={QueryMs} reactionPillsMs={PillsMs} dtoMapMs={MapMs}",
                request.ChatId, request.PageIndex, messages.Count, queryTimer.ElapsedMilliseconds,
                pillsTimer.ElapsedMilliseconds, mapTimer.ElapsedMilliseconds);

            var response = new GetMessagesResponse
            {
                Success = true,
                Messages = dtos,
                PageIndex = request.PageIndex,
                PageCount = pageCount,
                // The clamped/requested window the client should mirror as a local pin (#2689).
                EffectiveWindowStart = effectiveWindowStart
            };
            // The response is stored only after all client-specific shaping, so a later hit on the
            // same key returns exactly this object.
            pageCache.Set(cacheKey, response);
            return response;
        }, cancellationToken);
    }

    /// <summary>
    /// Cap a message cutoff by the device's current entitlement so the data layer never returns
    /// (or counts) beyond the free-preview window. Returns the effective cutoff, logging a
    /// warning when the requested value was clamped.
    /// </summary>
    private static DateTime? ResolveCutoff(DateTime clientCutoff,
        WeltaVio.Core.Entitlements.IEntitlementService entitlements, ILogger<Program> logger, string endpoint)
    {
        // AsHint turns the raw client DateTime into the nullable hint that ResolveEffectiveCutoff
        // takes. Callers with no client value pass default.
        var requested = WeltaVio.Service.Entitlements.MessageWindowPolicy.AsHint(clientCutoff);
        // The current UTC time is handed to the policy, so the effective cutoff is computed
        // relative to the moment of the request.
        var effective = WeltaVio.Service.Entitlements.MessageWindowPolicy.ResolveEffectiveCutoff(requested, entitlements, DateTime.UtcNow);
        // No warning is logged when nothing was clamped. In the warning, a null on either side
        // prints as unbounded and dates use the round-trip format.
        if (WeltaVio.Service.Entitlements.MessageWindowPolicy.WasClamped(requested, effective))
        {
            logger.LogWarning(
                "[#2689] Requested message window clamped to entitlement: endpoint={Endpoint} requested={Requested} effective={Effective}",
                endpoint, requested?.ToString("o") ?? "unbounded", effective?.ToString("o") ?? "unbounded");
        }
        return effective;
    }

    /// <summary>
    /// Clamp the renderer's requested message date window to the device's entitlement so the
    /// data layer never returns beyond the free-preview window.
    /// <para>
    /// Returns the effective <c>StartDate</c> the data layer will actually apply — used by the
    /// handler to echo it back as <c>EffectiveWindowStart</c> so the renderer can pin its local
    /// date window to the same boundary (#2689 Phase 2 sub-issue A).
    /// </para>
    /// </summary>
    private static DateTime? ApplyWindow(GetMessagesRequest request,
        WeltaVio.Core.Entitlements.IEntitlementService entitlements, ILogger<Program> logger)
    {
        // A missing Filter or StartDate is passed as default, so the entitlement alone then
        // decides the window.
        var clientCutoff = request.Filter?.StartDate ?? default;
        var effective    = ResolveCutoff(clientCutoff, entitlements, logger, "GetMessages");
        // With no effective cutoff the filter is left as the client sent it and null is echoed
        // back. Otherwise a Filter is created if absent and its StartDate is overwritten with the
        // clamped value.
        if (effective != null)
        {
            request.Filter ??= new WeltaVio.Core.Models.MessageFilter();
            request.Filter.StartDate = effective;
        }
        return effective;
    }

    /// <summary>
    /// Runs a message search one page at a time, with a continuation cursor taken from the last
    /// kept result. Any row beyond PageSize is treated only as a sign that more results exist. No
    /// entitlement window is applied in this handler.
    /// </summary>
    public static Task<IResult> SearchMessages(SearchMessagesRequest request,
        IMessageQueryRepository repository, ILogger<Program> logger, HttpContext ctx, CancellationToken cancellationToken)
    {
        var validationError = string.IsNullOrWhiteSpace(request.Query)
            ? HandlerHelpers.ValidationError("Query is required")
            : HandlerHelpers.ValidatePageSize(request.PageSize, MaxPageSize);

        return HandlerInvoker.RunAsync<SearchMessagesResponse>(logger, "SearchMessages", validationError, async () =>
        {
            // Only the length of the query is logged, not its text.
            logger.LogDebug(
                "SearchMessages start: query length={Length}, chatId={ChatId}, pageSize={PageSize}",
                request.Query.Length, request.ChatId, request.PageSize);
            var results = await repository.SearchMessagesAsync(request, cancellationToken);
            var hasMore = results.Count > request.PageSize;

            if (hasMore)
            {
                // Removes exactly one row: with PageSize 20 and 21 results, 20 remain and the 21st
                // is dropped.
                results.RemoveAt(results.Count - 1);
            }

            string? nextCursor = null;
            DateTime? nextCursorDate = null;
            // The cursor is the id and date of the last kept row, so the next request continues
            // after it; when no further page exists both stay null.
            if (hasMore && results.Any())
            {
                var lastResult = results.Last();
                nextCursor = lastResult.MessageId;
                nextCursorDate = lastResult.MessageDate;
            }

            var resultDtos = results.Select(DtoMappers.MapSearchResultToDto).ToList();

            logger.LogDebug("SearchMessages complete: {Count} results, hasMore={HasMore}",
                resultDtos.Count, hasMore);

            return new SearchMessagesResponse
            {
                Success = true,
                Results = resultDtos,
                HasMore = hasMore,
                NextCursor = nextCursor,
                NextCursorDate = nextCursorDate
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Counts a chat's messages dated before the entitlement-clamped cutoff and reports the oldest
    /// such date. ResolveCutoff runs before RunAsync, so its clamp warning is logged even when
    /// ChatId fails validation.
    /// </summary>
    public static Task<IResult> CountOlderMessages(CountOlderMessagesRequest request,
        IMessageRepository messageRepo,
        WeltaVio.Core.Entitlements.IEntitlementService entitlements, ILogger<Program> logger, HttpContext ctx, CancellationToken cancellationToken)
    {
        var validationError = string.IsNullOrWhiteSpace(request.ChatId)
            ? HandlerHelpers.ValidationError("ChatId is required")
            : null;

        // #2689 Phase 2 sub-issue A: clamp the caller's cutoff to the entitlement. When no
        // effective cutoff results, an empty tally is returned.
        var effectiveCutoff = ResolveCutoff(request.Cutoff, entitlements, logger, "CountOlderMessages");

        return HandlerInvoker.RunAsync<CountOlderMessagesResponse>(logger, "CountOlderMessages", validationError, async () =>
        {
            // With no effective cutoff the repository is not queried. The response then reports
            // Count 0, no oldest date and a null EffectiveWindowStart.
            var tally = effectiveCutoff is null
                ? new WeltaVio.Core.Models.Dtos.OlderMessagesTally(0, null)
                : await messageRepo.CountOlderMessagesAsync(request.ChatId, effectiveCutoff.Value, cancellationToken);

            return new CountOlderMessagesResponse
            {
                Success = true,
                Count = tally.Count,
                EffectiveWindowStart = effectiveCutoff,
                OldestHiddenDate = tally.OldestHiddenDate
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Searches a chat's messages older than the clamped cutoff for SearchTerm and returns a few
    /// preview rows plus the total match count. ChatId is checked first, so a request missing both
    /// fields reports only the ChatId error.
    /// </summary>
    public static Task<IResult> SearchOlderMessagesPreview(SearchOlderMessagesPreviewRequest request,
        IMessageRepository messageRepo,
        WeltaVio.Core.Entitlements.IEntitlementService entitlements, ILogger<Program> logger, HttpContext ctx, CancellationToken cancellationToken)
    {
        var validationError = string.IsNullOrWhiteSpace(request.ChatId)
            ? HandlerHelpers.ValidationError("ChatId is required")
            : string.IsNullOrWhiteSpace(request.SearchTerm)
                ? HandlerHelpers.ValidationError("SearchTerm is required")
                : null;

        // #2689 Phase 2 sub-issue A: clamp the caller's cutoff to the entitlement. When no
        // effective cutoff results, the empty preview is returned.
        var effectiveCutoff = ResolveCutoff(request.Cutoff, entitlements, logger, "SearchOlderMessagesPreview");

        return HandlerInvoker.RunAsync<SearchOlderMessagesPreviewResponse>(logger, "SearchOlderMessagesPreview", validationError, async () =>
        {
            // No cutoff means nothing is hidden, so the reply is a bare success with Previews,
            // TotalHiddenCount and EffectiveWindowStart left at their defaults.
            if (effectiveCutoff is null)
            {
                return new SearchOlderMessagesPreviewResponse { Success = true };
            }

            // A zero or negative MaxPreview falls back to 5; any positive value is passed through
            // unchanged.
            var maxPreview = request.MaxPreview > 0 ? request.MaxPreview : 5;

            // The preview and count queries run together. The count covers every older match, not
            // just the previews returned.
            var previewTask = messageRepo.SearchOlderMessagesPreviewAsync(
                request.ChatId, effectiveCutoff.Value, request.SearchTerm, maxPreview, cancellationToken);
            var countTask = messageRepo.CountOlderMatchesAsync(
                request.ChatId, effectiveCutoff.Value, request.SearchTerm, cancellationToken);

            await Task.WhenAll(previewTask, countTask);

            var previews = await previewTask;
            var totalHiddenCount = await countTask;

            return new SearchOlderMessagesPreviewResponse
            {
                Success = true,
                Previews = previews,
                TotalHiddenCount = totalHiddenCount,
                EffectiveWindowStart = effectiveCutoff
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Maps each matching contact to a DTO. Only a blank Query is rejected, and no window or paging
    /// is applied here.
    /// </summary>
    public static Task<IResult> SearchContacts(SearchContactsRequest request,
        IMessageQueryRepository repository, ILogger<Program> logger, HttpContext ctx, CancellationToken cancellationToken)
    {
        var validationError = string.IsNullOrWhiteSpace(request.Query)
            ? HandlerHelpers.ValidationError("Query is required")
            : null;

        return HandlerInvoker.RunAsync<SearchContactsResponse>(logger, "SearchContacts", validationError, async () =>
        {
            var contacts = await repository.SearchContactsAsync(request, cancellationToken);
            var contactDtos = contacts.Select(DtoMappers.MapContactToDto).ToList();

            return new SearchContactsResponse
            {
                Success = true,
                Contacts = contactDtos
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Lists one message's attachments for the current device. The entitlement window is resolved
    /// once before RunAsync and passed to the resolver. The delegate reads the device with the
    /// null-forgiving operator, so it needs a current device context.
    /// </summary>
    public static Task<IResult> GetAttachments(GetAttachmentsRequest request,
        IAttachmentFileResolver resolver, IDeviceContextAccessor deviceContext,
        WeltaVio.Core.Entitlements.IEntitlementService entitlements, ILogger<Program> logger, HttpContext ctx, CancellationToken cancellationToken)
    {
        var validationError = string.IsNullOrWhiteSpace(request.MessageId)
            ? HandlerHelpers.ValidationError("MessageId is required")
            : null;
        // #2714: resolve the entitlement window once and pass it to the resolver.
        var windowStart = ResolveCutoff(default, entitlements, logger, "GetAttachments");

        return HandlerInvoker.RunAsync<GetAttachmentsResponse>(logger, "GetAttachments", validationError, async () =>
        {
            var deviceUdid = deviceContext.Current!.Device.Udid;
            var attachments = await resolver.GetAttachmentsForMessageAsync(
                deviceUdid, request.MessageId, windowStart, cancellationToken);
            return new GetAttachmentsResponse { Success = true, Attachments = attachments };
        }, cancellationToken);
    }

    /// <summary>
    /// Does the same as GetAttachments for every attachment in a chat. The window comes from the
    /// entitlement alone because no client cutoff is passed.
    /// </summary>
    public static Task<IResult> GetAttachmentsForChat(GetAttachmentsForChatRequest request,
        IAttachmentFileResolver resolver, IDeviceContextAccessor deviceContext,
        WeltaVio.Core.Entitlements.IEntitlementService entitlements, ILogger<Program> logger, CancellationToken cancellationToken)
    {
        var validationError = string.IsNullOrWhiteSpace(request.ChatId)
            ? HandlerHelpers.ValidationError("ChatId is required")
            : null;

        // #2714: resolve the entitlement window once and pass it to the resolver.
        var windowStart = ResolveCutoff(default, entitlements, logger, "GetAttachmentsForChat");

        return HandlerInvoker.RunAsync<GetAttachmentsForChatResponse>(logger, "GetAttachmentsForChat", validationError, async () =>
        {
            var deviceUdid = deviceContext.Current!.Device.Udid;
            var attachments = await resolver.GetAttachmentsForChatAsync(
                deviceUdid, request.ChatId, windowStart, cancellationToken);
            return new GetAttachmentsForChatResponse { Success = true, Attachments = attachments };
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the on-disk path to a grid-sized preview (≤ 400 px on either axis) for
    /// an attachment. Unknown attachments, and attachments whose message lies before the
    /// entitlement window, return NOT_FOUND; generation failures return an unsuccessful
    /// response carrying the failure reason.
    /// </summary>
    public static Task<IResult> GetAttachmentThumbnail(GetAttachmentThumbnailRequest request,
        IAttachmentRepository attachmentRepository,
        IMessageRepository messageRepository,
        IThumbnailService thumbnailService,
        IDeviceContextAccessor deviceContext,
        WeltaVio.Core.Entitlements.IEntitlementService entitlements,
        ILogger<Program> logger, CancellationToken cancellationToken)
    {
        var validationError = string.IsNullOrWhiteSpace(request.AttachmentId)
            ? HandlerHelpers.ValidationError("AttachmentId is required")
            : null;
        // Resolved before RunAsync. Below, it is used only to hide attachments whose message
        // predates the window.
        var windowStart = ResolveCutoff(default, entitlements, logger, "GetAttachmentThumbnail");

        return HandlerInvoker.RunAsync<GetAttachmentThumbnailResponse>(logger, "GetAttachmentThumbnail", validationError, async () =>
        {
            var deviceUdid = deviceContext.Current!.Device.Udid;
            var attachment = await attachmentRepository.GetByAttachmentIdAsync(
                deviceUdid, request.AttachmentId, cancellationToken);

            if (attachment is null)
            {
                throw new PreBuiltResultException(
                    NotFoundEnvelope($"Attachment '{request.AttachmentId}' not found"));
            }

            // Uses the same not-found message as a missing attachment, so the response does not
            // reveal that the attachment exists outside the window.
            if (await IsOutsideWindowAsync(attachment.MessageId, windowStart, messageRepository))
            {
                throw new PreBuiltResultException(
                    NotFoundEnvelope($"Attachment '{request.AttachmentId}' not found"));
            }

            // Video attachments use the video key; everything else uses the attachment key.
            ThumbnailKey key = attachment.MimeType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true
                ? new ThumbnailKey.Video(request.AttachmentId)
                : new ThumbnailKey.Attachment(request.AttachmentId);

            // Requests a JPEG scoped to the current device with both axes capped at 400 pixels.
            var thumbReq = new ThumbnailRequest(
                Udid: deviceUdid,
                Key: key,
                Format: ThumbnailFormat.Jpeg,
                Size: new ThumbnailSize(MaxWidth: 400, MaxHeight: 400));

            var result = await thumbnailService.GetAsync(thumbReq, cancellationToken);

            // Any status other than OK becomes Success false with the service's reason, or a
            // fallback text when it gives none. Nothing is thrown here, so this path never
            // produces the 404 envelope.
            return result.Status switch
            {
                ThumbnailStatus.OK => new GetAttachmentThumbnailResponse
                {
                    Success = true,
                    ThumbnailFilePath = result.FilePath
                },
                _ => new GetAttachmentThumbnailResponse
                {
                    Success = false,
                    ErrorMessage = result.ErrorReason ?? "Thumbnail could not be generated"
                }
            };
        }, cancellationToken);
    }

    /// <summary>
    /// True when a window is active and the attachment's message is dated before it.
    /// </summary>
    private static async Task<bool> IsOutsideWindowAsync(string messageId, DateTime? windowStart,
        IMessageRepository messageRepository)
    {
        // Without a window, or without a message id to look up, nothing is hidden.
        if (!windowStart.HasValue || string.IsNullOrWhiteSpace(messageId))
        {
            return false;
        }

        var message = await messageRepository.GetByGuidAsync(messageId);
        // A message that cannot be found counts as inside the window, so its thumbnail is still
        // served. Example: a message dated one day before the window start gives true, and one
        // dated exactly at the start gives false.
        return message != null && message.MessageDate.ToUniversalTime() < windowStart.Value;
    }

    /// <summary>
    /// Concrete ResponseBase subtype that only carries the base Success, ErrorCode and ErrorMessage
    /// fields for the 404 envelope.
    /// </summary>
    private sealed class NotFoundResponse : ResponseBase { }

    private static IResult NotFoundEnvelope(string message)
    {
        var response = new NotFoundResponse
        {
            Success = false,
            ErrorCode = "NOT_FOUND",
            ErrorMessage = message
        };

        // Serialized as JSON with HTTP status 404; the handlers wrap it in PreBuiltResultException
        // and throw it from inside their delegates.
        return Results.Json(response, statusCode: StatusCodes.Status404NotFound);
    }
}
