/*
 * Exposes the redaction view, mark, rule, rule-exception and resolution operations as handlers
 * that each return an IResult. Every handler with required fields first builds a nullable
 * validation result from blank-string checks. It then hands that result, an operation name and an
 * async body to HandlerInvoker.RunAsync. The body makes a single IRedactionService call and
 * converts any domain result with one of the private ToDto overloads, which the compiler picks by
 * parameter type. The class is static and partial, so it holds no state, and the auto-redact
 * handlers in the other part reuse the AutoRedactString overload defined here.
 */
using Microsoft.AspNetCore.Http;
using WeltaVio.Core.IPC.Messages.Requests.Redaction;
using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.Models.Dtos.Redaction;
using WeltaVio.Core.Models.Redaction;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Extensions;

namespace WeltaVio.Service.IPC.Handlers;

/// <summary>
/// Request handlers for the redaction-view + rule + resolution surface.
/// Mirrors the <see cref="IRedactionViewService"/>
/// / <see cref="IRedactionRuleService"/> / <see cref="IRedactionResolutionService"/>
/// methods 1:1. All handlers wrap their body in <see cref="HandlerInvoker.RunAsync{T}"/>
/// so the Serilog request log follows the same SUCCESS/NOT_FOUND/ERROR contract
/// as every other handler family.
///
/// Domain→DTO conversion is inline here (no AutoMapper) because the mapping is
/// trivial enough that a mapper would just relocate the same nine lines.
/// </summary>
internal static partial class RedactionHandlers
{
    /// <summary>
    /// Copies each view field into the DTO by position with no computation. A field added to
    /// RedactionView reaches clients only if a matching constructor argument is added here as well.
    /// </summary>
    private static RedactionViewDto ToDto(RedactionView v)
        => new(v.ViewId, v.ChatId, v.Name, v.DerivedFromViewId,
            v.LastExportedAt, v.LastExportedBatesRange,
            v.LastActiveAt, v.Archived, v.CreatedAt, v.UpdatedAt);

    /// <summary>
    /// WholeWord, CaseInsensitive and Enabled are all bool and passed by position. Reordering those
    /// DTO constructor parameters would still compile but would swap flags silently.
    /// </summary>
    private static RedactionRuleDto ToDto(RedactionRule r)
        => new(r.RuleId, r.ViewId, r.Pattern, r.WholeWord, r.CaseInsensitive,
            r.Enabled, r.CreatedAt, r.UpdatedAt);

    /// <summary>
    /// Kind is sent as its enum member name through ToString, so renaming an enum member changes
    /// the string that clients receive.
    /// </summary>
    private static RedactionMarkDto ToDto(RedactionMark m)
        => new(m.MarkId, m.Kind.ToString(), m.ViewId, m.MessageId,
            m.SpanStart, m.SpanEnd, m.CreatedAt);

    private static EffectiveRedactionSetDto ToDto(EffectiveRedactionSet s)
    {
        // The list is sized to the span count up front, and spans are converted in their original
        // order. The whole-message flag and WholeMarkId travel beside the span list rather than as
        // a span.
        var spans = new List<RedactionSpanDto>(s.Spans.Count);
        foreach (var span in s.Spans)
            spans.Add(new RedactionSpanDto(span.Start, span.End, span.Source.ToString(), span.MarkId));
        return new EffectiveRedactionSetDto(s.MessageId, s.WholeMessageRedacted, spans, s.WholeMarkId);
    }

    /// <summary>
    /// Only the auto-redact handlers in the other part of this partial class call this overload.
    /// </summary>
    private static AutoRedactStringDto ToDto(AutoRedactString s)
        => new(s.StringId, s.Pattern, s.WholeWord, s.CaseInsensitive, s.CreatedAt);

    // ---- views ---------------------------------------------------------

    public static Task<IResult> EnsureDefaultView(
        EnsureDefaultViewRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // IsNullOrWhiteSpace rejects a ChatId of "  " as well as null or "". The check is
        // evaluated before RunAsync is called and is passed to it together with the body.
        IResult? validation = string.IsNullOrWhiteSpace(request.ChatId)
            ? HandlerHelpers.ValidationError("ChatId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "EnsureDefaultView", validation, async () =>
        {
            // Whatever view the service returns for the chat is wrapped in a success response.
            var view = await service.EnsureDefaultViewAsync(request.ChatId, cancellationToken);
            return new RedactionViewResponse { Success = true, View = ToDto(view) };
        }, cancellationToken);
    }

    public static Task<IResult> ListViews(
        ListViewsRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        IResult? validation = string.IsNullOrWhiteSpace(request.ChatId)
            ? HandlerHelpers.ValidationError("ChatId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "ListViews", validation, async () =>
        {
            // IncludeArchived is forwarded unchanged. The rows are converted in the order the
            // service returns them, and an empty result still produces a success response with no
            // views added.
            var rows = await service.ListViewsAsync(
                request.ChatId, request.IncludeArchived, cancellationToken);
            var response = new ListViewsResponse { Success = true };
            foreach (var row in rows)
                response.Views.Add(ToDto(row));
            return response;
        }, cancellationToken);
    }

    public static Task<IResult> CreateViewFrom(
        CreateViewFromRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // All three fields share one combined message, so a client cannot tell from the text which
        // field was blank.
        IResult? validation = string.IsNullOrWhiteSpace(request.ChatId)
            || string.IsNullOrWhiteSpace(request.SourceViewId)
            || string.IsNullOrWhiteSpace(request.NewName)
            ? HandlerHelpers.ValidationError("ChatId, SourceViewId, and NewName are required")
            : null;
        return HandlerInvoker.RunAsync(logger, "CreateViewFrom", validation, async () =>
        {
            // The converted view gives the client the ViewId of the view created from
            // SourceViewId.
            var view = await service.CreateViewFromAsync(
                request.ChatId, request.SourceViewId, request.NewName, cancellationToken);
            return new RedactionViewResponse { Success = true, View = ToDto(view) };
        }, cancellationToken);
    }

    public static Task<IResult> CreateBlankView(
        CreateBlankViewRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // ChatId and Name are both required, and whitespace-only values count as missing.
        IResult? validation = string.IsNullOrWhiteSpace(request.ChatId)
            || string.IsNullOrWhiteSpace(request.Name)
            ? HandlerHelpers.ValidationError("ChatId and Name are required")
            : null;
        return HandlerInvoker.RunAsync(logger, "CreateBlankView", validation, async () =>
        {
            var view = await service.CreateBlankViewAsync(request.ChatId, request.Name, cancellationToken);
            return new RedactionViewResponse { Success = true, View = ToDto(view) };
        }, cancellationToken);
    }

    public static Task<IResult> RenameView(
        RenameViewRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // The response carries no view data, so a client that wants the new name reflected must
        // fetch the view again.
        IResult? validation = string.IsNullOrWhiteSpace(request.ViewId) || string.IsNullOrWhiteSpace(request.NewName)
            ? HandlerHelpers.ValidationError("ViewId and NewName are required")
            : null;
        return HandlerInvoker.RunAsync(logger, "RenameView", validation, async () =>
        {
            await service.RenameViewAsync(request.ViewId, request.NewName, cancellationToken);
            return new EmptyRedactionResponse { Success = true };
        }, cancellationToken);
    }

    public static Task<IResult> PromoteDefaultView(
        PromoteDefaultViewRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Promotion needs a Name in addition to ViewId, and the service receives both.
        IResult? validation = string.IsNullOrWhiteSpace(request.ViewId) || string.IsNullOrWhiteSpace(request.Name)
            ? HandlerHelpers.ValidationError("ViewId and Name are required")
            : null;
        return HandlerInvoker.RunAsync(logger, "PromoteDefaultView", validation, async () =>
        {
            await service.PromoteDefaultViewAsync(request.ViewId, request.Name, cancellationToken);
            return new EmptyRedactionResponse { Success = true };
        }, cancellationToken);
    }

    public static Task<IResult> ArchiveView(
        ArchiveViewRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Only the presence of ViewId is checked here; the service decides everything else about
        // the archive.
        IResult? validation = string.IsNullOrWhiteSpace(request.ViewId)
            ? HandlerHelpers.ValidationError("ViewId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "ArchiveView", validation, async () =>
        {
            await service.ArchiveViewAsync(request.ViewId, cancellationToken);
            return new EmptyRedactionResponse { Success = true };
        }, cancellationToken);
    }

    public static Task<IResult> DeleteArchivedView(
        DeleteArchivedViewRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Only the presence of ViewId is checked here; whether the view is actually archived is
        // left to the service.
        IResult? validation = string.IsNullOrWhiteSpace(request.ViewId)
            ? HandlerHelpers.ValidationError("ViewId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "DeleteArchivedView", validation, async () =>
        {
            await service.DeleteArchivedViewAsync(request.ViewId, cancellationToken);
            return new EmptyRedactionResponse { Success = true };
        }, cancellationToken);
    }

    public static Task<IResult> MarkViewAsActive(
        MarkViewAsActiveRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // The service receives only the ViewId; no timestamp comes from the request.
        IResult? validation = string.IsNullOrWhiteSpace(request.ViewId)
            ? HandlerHelpers.ValidationError("ViewId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "MarkViewAsActive", validation, async () =>
        {
            await service.MarkViewAsActiveAsync(request.ViewId, cancellationToken);
            return new EmptyRedactionResponse { Success = true };
        }, cancellationToken);
    }

    public static Task<IResult> GetMostRecentlyUsedView(
        GetMostRecentlyUsedViewRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Only ChatId is checked; finding no view is not treated as a validation failure.
        IResult? validation = string.IsNullOrWhiteSpace(request.ChatId)
            ? HandlerHelpers.ValidationError("ChatId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "GetMostRecentlyUsedView", validation, async () =>
        {
            // A null from the service is not an error: the response still has Success true, with
            // View left null.
            var view = await service.GetMostRecentlyUsedViewAsync(request.ChatId, cancellationToken);
            return new GetMostRecentlyUsedViewResponse
            {
                Success = true,
                View = view is null ? null : ToDto(view),
            };
        }, cancellationToken);
    }

    // ---- marks ---------------------------------------------------------

    public static Task<IResult> AddManualSpan(
        AddManualSpanRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Only the two ids are checked. Start and Length pass through unchecked, so any range
        // check, such as a negative length or a span past the text, rests with the service.
        IResult? validation = string.IsNullOrWhiteSpace(request.ViewId) || string.IsNullOrWhiteSpace(request.MessageId)
            ? HandlerHelpers.ValidationError("ViewId and MessageId are required")
            : null;
        return HandlerInvoker.RunAsync(logger, "AddManualSpan", validation, async () =>
        {
            // The request supplies a start and a length, while the returned mark DTO carries the
            // SpanStart and SpanEnd stored on the domain mark.
            var mark = await service.AddManualSpanAsync(
                request.ViewId, request.MessageId, request.Start, request.Length, cancellationToken);
            return new RedactionMarkResponse { Success = true, Mark = ToDto(mark) };
        }, cancellationToken);
    }

    public static Task<IResult> AddWholeMessage(
        AddWholeMessageRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Both ids must be non-blank; no span data is involved for a whole-message mark.
        IResult? validation = string.IsNullOrWhiteSpace(request.ViewId) || string.IsNullOrWhiteSpace(request.MessageId)
            ? HandlerHelpers.ValidationError("ViewId and MessageId are required")
            : null;
        return HandlerInvoker.RunAsync(logger, "AddWholeMessage", validation, async () =>
        {
            var mark = await service.AddWholeMessageAsync(request.ViewId, request.MessageId, cancellationToken);
            return new RedactionMarkResponse { Success = true, Mark = ToDto(mark) };
        }, cancellationToken);
    }

    public static Task<IResult> RemoveMark(
        RemoveMarkRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Only MarkId is required, so no view or message context is checked before removal.
        IResult? validation = string.IsNullOrWhiteSpace(request.MarkId)
            ? HandlerHelpers.ValidationError("MarkId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "RemoveMark", validation, async () =>
        {
            await service.RemoveMarkAsync(request.MarkId, cancellationToken);
            return new EmptyRedactionResponse { Success = true };
        }, cancellationToken);
    }

    public static Task<IResult> CountRuleHits(
        CountRuleHitsRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Only ViewId is validated. Messages is not checked, so an empty list goes through to the
        // service as it is.
        IResult? validation = string.IsNullOrWhiteSpace(request.ViewId)
            ? HandlerHelpers.ValidationError("ViewId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "CountRuleHits", validation, async () =>
        {
            // The texts to scan come from the request, not from storage. Each message becomes a
            // scannable with its body and reply quote, and ToList builds the list before the
            // await.
            var scannables = request.Messages
                .Select(m => new AutoRedactScannableMessage(m.MessageId, m.BodyText, m.ReplyQuoteText))
                .ToList();
            IReadOnlyDictionary<string, int> hits = await service.CountRuleHitsAsync(
                request.ViewId, scannables, cancellationToken);
            var response = new CountRuleHitsResponse { Success = true };
            // Each count is copied into the response map by indexer, keyed by rule id.
            foreach (var kv in hits)
                response.HitsByRuleId[kv.Key] = kv.Value;
            return response;
        }, cancellationToken);
    }

    public static Task<IResult> CountRuleHitsForChat(
        CountRuleHitsForChatRequest request,
        IRedactionService service,
        WeltaVio.Service.Interfaces.IDeviceContextAccessor deviceContext,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // The checks run in order and only the first failure is reported. For example, if both
        // fields are blank, the message is "ViewId is required".
        IResult? validation = null;
        if (string.IsNullOrWhiteSpace(request.ViewId))
            validation = HandlerHelpers.ValidationError("ViewId is required");
        else if (string.IsNullOrWhiteSpace(request.ChatId))
            validation = HandlerHelpers.ValidationError("ChatId is required");

        return HandlerInvoker.RunAsync(logger, "CountRuleHitsForChat", validation, async () =>
        {
            // Unlike CountRuleHits, this handler sends no message texts. The service receives the
            // current device's Udid together with ChatId instead.
            var udid = deviceContext.Current!.Device.Udid;
            IReadOnlyDictionary<string, int> hits = await service.CountRuleHitsForChatAsync(
                request.ViewId, udid, request.ChatId, cancellationToken);
            // Counts are copied by rule id exactly as in CountRuleHits.
            var response = new CountRuleHitsForChatResponse { Success = true };
            foreach (var kv in hits)
                response.HitsByRuleId[kv.Key] = kv.Value;
            return response;
        }, cancellationToken);
    }

    public static Task<IResult> ListRuleHitMessages(
        ListRuleHitMessagesRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Same ordered checks: a blank ViewId is reported before a blank RuleId.
        IResult? validation = null;
        if (string.IsNullOrWhiteSpace(request.ViewId))
            validation = HandlerHelpers.ValidationError("ViewId is required");
        else if (string.IsNullOrWhiteSpace(request.RuleId))
            validation = HandlerHelpers.ValidationError("RuleId is required");

        return HandlerInvoker.RunAsync(logger, "ListRuleHitMessages", validation, async () =>
        {
            // Messages are converted the same way as in CountRuleHits and are not validated.
            var scannables = request.Messages
                .Select(m => new AutoRedactScannableMessage(m.MessageId, m.BodyText, m.ReplyQuoteText))
                .ToList();
            IReadOnlyList<string> ids = await service.ListRuleHitMessagesAsync(
                request.ViewId, request.RuleId, scannables, cancellationToken);
            var response = new ListRuleHitMessagesResponse { Success = true };
            // AddRange keeps the order of the message ids the service returned.
            response.MessageIds.AddRange(ids);
            return response;
        }, cancellationToken);
    }

    // ---- rules ---------------------------------------------------------

    public static Task<IResult> AddRule(
        AddRuleRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Pattern uses IsNullOrEmpty, so a pattern of "   " is accepted and only null or "" is
        // rejected. ViewId, by contrast, rejects whitespace.
        IResult? validation = string.IsNullOrWhiteSpace(request.ViewId) || string.IsNullOrEmpty(request.Pattern)
            ? HandlerHelpers.ValidationError("ViewId and Pattern are required")
            : null;
        return HandlerInvoker.RunAsync(logger, "AddRule", validation, async () =>
        {
            // WholeWord and CaseInsensitive come straight from the request. The saved rule is
            // returned so the client learns its RuleId.
            var rule = await service.AddRuleAsync(
                request.ViewId, request.Pattern, request.WholeWord, request.CaseInsensitive, cancellationToken);
            return new RedactionRuleResponse { Success = true, Rule = ToDto(rule) };
        }, cancellationToken);
    }

    public static Task<IResult> ListRules(
        ListRulesRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        IResult? validation = string.IsNullOrWhiteSpace(request.ViewId)
            ? HandlerHelpers.ValidationError("ViewId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "ListRules", validation, async () =>
        {
            // Rules are converted in service order; an empty result gives a success response with
            // no rules added.
            var rows = await service.ListRulesAsync(request.ViewId, cancellationToken);
            var response = new ListRulesResponse { Success = true };
            foreach (var row in rows)
                response.Rules.Add(ToDto(row));
            return response;
        }, cancellationToken);
    }

    public static Task<IResult> DeleteRule(
        DeleteRuleRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Deletion is keyed by RuleId alone.
        IResult? validation = string.IsNullOrWhiteSpace(request.RuleId)
            ? HandlerHelpers.ValidationError("RuleId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "DeleteRule", validation, async () =>
        {
            await service.DeleteRuleAsync(request.RuleId, cancellationToken);
            return new EmptyRedactionResponse { Success = true };
        }, cancellationToken);
    }

    public static Task<IResult> SetRuleEnabled(
        SetRuleEnabledRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Only RuleId is checked. The Enabled value is forwarded as the request carries it.
        IResult? validation = string.IsNullOrWhiteSpace(request.RuleId)
            ? HandlerHelpers.ValidationError("RuleId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "SetRuleEnabled", validation, async () =>
        {
            await service.SetRuleEnabledAsync(request.RuleId, request.Enabled, cancellationToken);
            return new EmptyRedactionResponse { Success = true };
        }, cancellationToken);
    }

    public static Task<IResult> AddRuleException(
        AddRuleExceptionRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Start and Length are not checked here, just as in AddManualSpan; only the two ids are
        // required.
        IResult? validation = string.IsNullOrWhiteSpace(request.RuleId) || string.IsNullOrWhiteSpace(request.MessageId)
            ? HandlerHelpers.ValidationError("RuleId and MessageId are required")
            : null;
        return HandlerInvoker.RunAsync(logger, "AddRuleException", validation, async () =>
        {
            var ex = await service.AddRuleExceptionAsync(
                request.RuleId, request.MessageId, request.Start, request.Length, cancellationToken);
            return new RedactionRuleExceptionResponse { Success = true, Exception = ToDto(ex) };
        }, cancellationToken);
    }

    public static Task<IResult> RemoveRuleException(
        RemoveRuleExceptionRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // ExceptionId alone identifies the exception to remove.
        IResult? validation = string.IsNullOrWhiteSpace(request.ExceptionId)
            ? HandlerHelpers.ValidationError("ExceptionId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "RemoveRuleException", validation, async () =>
        {
            await service.RemoveRuleExceptionAsync(request.ExceptionId, cancellationToken);
            return new EmptyRedactionResponse { Success = true };
        }, cancellationToken);
    }

    public static Task<IResult> ListRuleExceptions(
        ListRuleExceptionsRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Exceptions are listed per rule, so RuleId is the only input.
        IResult? validation = string.IsNullOrWhiteSpace(request.RuleId)
            ? HandlerHelpers.ValidationError("RuleId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "ListRuleExceptions", validation, async () =>
        {
            var rows = await service.ListRuleExceptionsAsync(request.RuleId, cancellationToken);
            var response = new ListRuleExceptionsResponse { Success = true };
            foreach (var row in rows)
                response.Exceptions.Add(ToDto(row));
            return response;
        }, cancellationToken);
    }

    /// <summary>
    /// This exception overload sits after the rule handlers. Overload resolution is by parameter
    /// type, so its position in the class has no effect.
    /// </summary>
    private static RedactionRuleExceptionDto ToDto(RedactionRuleException ex)
        => new(ex.ExceptionId, ex.RuleId, ex.MessageId, ex.SpanStart, ex.SpanEnd);

    // ---- resolution ----------------------------------------------------

    public static Task<IResult> ResolveEffectiveRedactions(
        ResolveEffectiveRedactionsRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Only ViewId is validated. MessageIds is forwarded without any check.
        IResult? validation = string.IsNullOrWhiteSpace(request.ViewId)
            ? HandlerHelpers.ValidationError("ViewId is required")
            : null;
        return HandlerInvoker.RunAsync(logger, "ResolveEffectiveRedactions", validation, async () =>
        {
            var resolved = await service.ResolveEffectiveRedactionsAsync(
                request.ViewId, request.MessageIds, cancellationToken);
            var response = new EffectiveRedactionsResponse { Success = true };
            // Each key/value pair is deconstructed, and every set goes through the
            // EffectiveRedactionSet overload before being stored under its message id.
            foreach (var (messageId, set) in resolved)
                response.RedactionsByMessageId[messageId] = ToDto(set);
            return response;
        }, cancellationToken);
    }

    public static Task<IResult> SnapshotAtExport(
        SnapshotAtExportRequest request,
        IRedactionService service,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // BatesRange is only required to be non-blank; its format is not inspected here.
        IResult? validation = string.IsNullOrWhiteSpace(request.ViewId)
            || string.IsNullOrWhiteSpace(request.ExportId)
            || string.IsNullOrWhiteSpace(request.BatesRange)
            ? HandlerHelpers.ValidationError("ViewId, ExportId, and BatesRange are required")
            : null;
        return HandlerInvoker.RunAsync(logger, "SnapshotAtExport", validation, async () =>
        {
            // The snapshot is recorded by the service, and the client receives only a success
            // flag.
            await service.SnapshotAtExportAsync(
                request.ViewId, request.ExportId, request.BatesRange, cancellationToken);
            return new EmptyRedactionResponse { Success = true };
        }, cancellationToken);
    }
}
