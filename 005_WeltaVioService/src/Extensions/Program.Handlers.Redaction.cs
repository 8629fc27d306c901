/*
 * Exposes the auto-redact string operations through IAutoRedactService: listing, adding, updating,
 * removing, resetting, finding matches in a chat, reporting unsettled matches, and dismissing or
 * applying a string for a chat. ListAutoRedacts and ResetDemoAutoRedacts skip validation and call
 * the RunAsync overload that takes no validation result. The other handlers check required strings
 * first, as in the view part. GetUnsettledAutoRedactMatches can swap the client's message list for
 * message content from storage, using the current device's Udid, before scanning. Returned strings
 * reuse the ToDto overload from the view part.
 */
using Microsoft.AspNetCore.Http;
using WeltaVio.Core.IPC.Messages.Requests.Redaction;
using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Extensions;

namespace WeltaVio.Service.IPC.Handlers;

/// <summary>
/// Request handlers for the auto-redact feature (<c>AutoRedactString</c>
/// profiles + demo carry-forward + cross-generation sentinels). Split out
/// of <see cref="HandlerHelpers"/> so the actual handler bodies (lookup
/// resolution + service calls) have somewhere to live next to the
/// ValidationError constructor.
///
/// All handlers wrap their body in <see cref="HandlerInvoker.RunAsync{T}"/> so
/// the Serilog request log follows the same SUCCESS/NOT_FOUND/ERROR contract
/// as every other handler family.
/// </summary>
internal static partial class RedactionHandlers
{
    /// <summary>
    /// The request carries nothing that is read, so no validation is built.
    /// </summary>
    public static Task<IResult> ListAutoRedacts(
        ListAutoRedactsRequest request,
        IAutoRedactService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
        => HandlerInvoker.RunAsync(logger, "ListAutoRedacts", async () =>
        {
            var items = await service.ListAsync(cancellationToken);
            var response = new ListAutoRedactsResponse { Success = true };
            // Each stored string is converted with the AutoRedactString overload in the other
            // part.
            foreach (var s in items) response.AutoRedacts.Add(ToDto(s));
            return response;
        }, cancellationToken);

    public static Task<IResult> AddAutoRedact(
        AddAutoRedactRequest request,
        IAutoRedactService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // IsNullOrEmpty lets a whitespace-only RawPattern through; only null or "" is rejected.
        IResult? validation = string.IsNullOrEmpty(request.RawPattern)
            ? HandlerHelpers.ValidationError("RawPattern is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "AddAutoRedact", validation, async () =>
        {
            var saved = await service.AddAsync(
                request.RawPattern,
                request.WholeWord,
                request.CaseInsensitive,
                cancellationToken);
            return new AutoRedactStringResponse { Success = true, AutoRedact = ToDto(saved) };
        }, cancellationToken);
    }

    public static Task<IResult> UpdateAutoRedact(
        UpdateAutoRedactRequest request,
        IAutoRedactService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // The checks run in order. StringId rejects whitespace, while PlaintextPattern, like
        // RawPattern, rejects only null or "".
        IResult? validation = null;
        if (string.IsNullOrWhiteSpace(request.StringId))
            validation = HandlerHelpers.ValidationError("StringId is required");
        else if (string.IsNullOrEmpty(request.PlaintextPattern))
            validation = HandlerHelpers.ValidationError("PlaintextPattern is required");

        return HandlerInvoker.RunAsync(logger, "UpdateAutoRedact", validation, async () =>
        {
            await service.UpdateAutoRedactAsync(
                request.StringId,
                request.PlaintextPattern,
                request.WholeWord,
                request.CaseInsensitive,
                cancellationToken);
            return new EmptyRedactionResponse { Success = true };
        }, cancellationToken);
    }

    public static Task<IResult> RemoveAutoRedact(
        RemoveAutoRedactRequest request,
        IAutoRedactService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Removal is keyed by StringId alone.
        IResult? validation = string.IsNullOrWhiteSpace(request.StringId)
            ? HandlerHelpers.ValidationError("StringId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "RemoveAutoRedact", validation, async () =>
        {
            await service.RemoveAsync(request.StringId, cancellationToken);
            return new EmptyRedactionResponse { Success = true };
        }, cancellationToken);
    }

    public static Task<IResult> ResetDemoAutoRedacts(
        ResetDemoAutoRedactsRequest request,
        IAutoRedactService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
        => HandlerInvoker.RunAsync(logger, "ResetDemoAutoRedacts", async () =>
        {
            // The request is ignored; ResetAllAsync takes only the cancellation token.
            await service.ResetAllAsync(cancellationToken);
            return new EmptyRedactionResponse { Success = true };
        }, cancellationToken);

    public static Task<IResult> FindAutoRedactMatches(
        FindAutoRedactMatchesInChatRequest request,
        IAutoRedactService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        IResult? validation = string.IsNullOrWhiteSpace(request.ChatId)
            ? HandlerHelpers.ValidationError("ChatId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "FindAutoRedactMatches", validation, async () =>
        {
            // Every client-supplied message is mapped through ToScannable. The list is not
            // validated, so an empty one is passed as it is.
            var messages = request.Messages.Select(ToScannable).ToList();
            var matches = await service.FindAutoRedactMatchesInChatAsync(
                request.ChatId, messages, cancellationToken);
            var response = new AutoRedactMatchesResponse { Success = true };
            foreach (var m in matches)
            {
                // Source is sent as its enum member name through ToString.
                response.Matches.Add(new WeltaVio.Core.Models.Dtos.Redaction.AutoRedactMatchDto(
                    m.StringId, m.MessageId, m.Start, m.End, m.Source.ToString()));
            }
            return response;
        }, cancellationToken);
    }

    public static Task<IResult> GetUnsettledAutoRedactMatches(
        GetUnsettledAutoRedactMatchesRequest request,
        IAutoRedactService service,
        WeltaVio.Service.Interfaces.IMessageQueryRepository messages,
        WeltaVio.Service.Interfaces.IDeviceContextAccessor deviceContext,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        IResult? validation = string.IsNullOrWhiteSpace(request.ChatId)
            ? HandlerHelpers.ValidationError("ChatId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "GetUnsettledAutoRedactMatches", validation, async () =>
        {
            // If ScanWholeConversation is set, stored content replaces the client list, with
            // fallbacks to the client list inside the helper. Otherwise the client list is scanned
            // directly.
            var scannables = request.ScanWholeConversation
                ? await ResolveConversationScannablesAsync(request, messages, deviceContext, cancellationToken)
                : request.Messages.Select(ToScannable).ToList();
            var unsettled = await service.GetUnsettledMatchesForChatAsync(
                request.ChatId, scannables, cancellationToken);
            var response = new UnsettledAutoRedactMatchesResponse { Success = true };
            foreach (var u in unsettled)
            {
                // Each unsettled match carries the pattern, its two flags and MatchCount for
                // display.
                response.Unsettled.Add(new WeltaVio.Core.Models.Dtos.Redaction.UnsettledAutoRedactMatchDto(
                    u.StringId, u.Pattern, u.WholeWord, u.CaseInsensitive, u.MatchCount));
            }
            return response;
        }, cancellationToken);
    }

    public static Task<IResult> DismissAutoRedactForChat(
        DismissAutoRedactForChatRequest request,
        IAutoRedactService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Dismissing needs both the chat and the string.
        IResult? validation = string.IsNullOrWhiteSpace(request.ChatId) || string.IsNullOrWhiteSpace(request.StringId)
            ? HandlerHelpers.ValidationError("ChatId and StringId are required")
            : null;
        return HandlerInvoker.RunAsync(logger, "DismissAutoRedactForChat", validation, async () =>
        {
            await service.DismissAutoRedactForChatAsync(request.ChatId, request.StringId, cancellationToken);
            return new EmptyRedactionResponse { Success = true };
        }, cancellationToken);
    }

    public static Task<IResult> ApplyAutoRedactToChat(
        ApplyAutoRedactToChatRequest request,
        IAutoRedactService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Applying uses the same two-field check as dismissing.
        IResult? validation = string.IsNullOrWhiteSpace(request.ChatId) || string.IsNullOrWhiteSpace(request.StringId)
            ? HandlerHelpers.ValidationError("ChatId and StringId are required")
            : null;
        return HandlerInvoker.RunAsync(logger, "ApplyAutoRedactToChat", validation, async () =>
        {
            await service.ApplyAutoRedactToChatAsync(request.ChatId, request.StringId, cancellationToken);
            return new EmptyRedactionResponse { Success = true };
        }, cancellationToken);
    }

    /// <summary>
    /// Converts a client message DTO into the domain scannable form, keeping the id, body and reply
    /// quote.
    /// </summary>
    private static WeltaVio.Core.Models.Redaction.AutoRedactScannableMessage ToScannable(
        WeltaVio.Core.Models.Dtos.Redaction.AutoRedactScannableMessageDto dto)
        => new(dto.MessageId, dto.BodyText, dto.ReplyQuoteText);

    private static async Task<List<WeltaVio.Core.Models.Redaction.AutoRedactScannableMessage>> ResolveConversationScannablesAsync(
        GetUnsettledAutoRedactMatchesRequest request,
        WeltaVio.Service.Interfaces.IMessageQueryRepository messages,
        WeltaVio.Service.Interfaces.IDeviceContextAccessor deviceContext,
        CancellationToken cancellationToken)
    {
        // The null-conditional means a missing device context yields a null Udid here rather than
        // an exception.
        var udid = deviceContext.Current?.Device.Udid;
        // Without a usable Udid, the client's messages are scanned instead.
        if (string.IsNullOrWhiteSpace(udid))
            return request.Messages.Select(ToScannable).ToList();

        var rows = await messages.GetMessageContentForChatAsync(udid, request.ChatId, cancellationToken)
            .ConfigureAwait(false);
        // When storage returns no rows for the chat, the client's list is used as well.
        if (rows.Count == 0)
            return request.Messages.Select(ToScannable).ToList();

        // Reply quotes come only from the request and are keyed by MessageId with ordinal
        // comparison. Empty quotes are skipped, and for a duplicate id the first quote wins.
        var quoteByMessageId = request.Messages
            .Where(m => !string.IsNullOrEmpty(m.ReplyQuoteText))
            .GroupBy(m => m.MessageId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().ReplyQuoteText!, StringComparer.Ordinal);

        // Stored rows supply the ids and bodies, and quotes are filled in by id. For example, with
        // rows A and B and request messages A (quote "x") and C (quote "y"), the result is A with
        // "x" and B with null, while C is dropped.
        return rows.Select(r => new WeltaVio.Core.Models.Redaction.AutoRedactScannableMessage(
            r.MessageId,
            r.BodyText,
            quoteByMessageId.TryGetValue(r.MessageId, out var q) ? q : null)).ToList();
    }
}
