/*
 * Serves integrity queries over the message store through IIntegrityRepository. These queries
 * return per-chat integrity summaries, per-message details for one chat, the first unresolved
 * message of a chat, the chat owning a message, and a forensic text report of unresolved
 * attributed bodies. Handlers that require an id check it first and pass any resulting 400 result
 * to HandlerInvoker.RunAsync together with the work; the others pass null. The forensic report
 * also draws on the formatter, the decoder version and the current device context.
 */
using System.Reflection;
using Microsoft.AspNetCore.Http;
using WeltaVio.Core.Forensics;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Core.Utilities.AttributedBody;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Extensions;

namespace WeltaVio.Service.IPC.Handlers;

internal static class IntegrityQueryHandlers
{
    /// <summary>
    /// An empty result is reported as success with a null Report rather than as a report with no
    /// chats, so a client sees null instead of an empty list.
    /// </summary>
    public static Task<IResult> GetIntegrityReport(GetIntegrityReportRequest request, IIntegrityRepository repository, ILogger<Program> logger, HttpContext ctx, CancellationToken cancellationToken)
    {
        return HandlerInvoker.RunAsync(logger, nameof(GetIntegrityReport), null, async () =>
        {
            var chats = await repository.GetAllChatIntegrityAsync(request.StatusFilter, cancellationToken);

            if (chats.Count == 0)
            {
                return new GetIntegrityReportResponse
                {
                    Success = true,
                    Report = null
                };
            }

            var report = new IntegrityReport
            {
                Chats = chats
            };

            return new GetIntegrityReportResponse
            {
                Success = true,
                Report = report
            };
        }, cancellationToken);
    }

    public static Task<IResult> GetChatIntegrityDetails(GetChatIntegrityDetailsRequest request, IIntegrityRepository repository, ILogger<Program> logger, HttpContext ctx, CancellationToken cancellationToken)
    {
        // A blank or whitespace ChatId produces a 400 result, which is handed to RunAsync in place
        // of null.
        var validationError = string.IsNullOrWhiteSpace(request.ChatId)
            ? HandlerHelpers.ValidationError("ChatId is required")
            : null;

        return HandlerInvoker.RunAsync(logger, nameof(GetChatIntegrityDetails), validationError, async () =>
        {
            var messages = await repository.GetMessageIntegrityForChatAsync(request.ChatId, false, cancellationToken);

            return new GetChatIntegrityDetailsResponse
            {
                Success = true,
                Messages = messages
            };
        }, cancellationToken);
    }

    public static Task<IResult> GetFirstUnresolvedMessageId(GetFirstUnresolvedMessageIdRequest request, IIntegrityRepository repository, ILogger<Program> logger, HttpContext ctx, CancellationToken cancellationToken)
    {
        var validationError = string.IsNullOrWhiteSpace(request.ChatId)
            ? HandlerHelpers.ValidationError("ChatId is required")
            : null;

        return HandlerInvoker.RunAsync(logger, nameof(GetFirstUnresolvedMessageId), validationError, async () =>
        {
            // MessageId is whatever the repository returns for the chat, placed into the response
            // without further checks.
            var messageId = await repository.GetFirstUnresolvedMessageIdAsync(request.ChatId, cancellationToken);

            return new GetFirstUnresolvedMessageIdResponse
            {
                Success = true,
                MessageId = messageId
            };
        }, cancellationToken);
    }

    public static Task<IResult> GetForensicIntegrityReport(GetForensicIntegrityReportRequest request, IIntegrityRepository repository, IForensicReportFormatter formatter, IAttributedBodyDecoder decoder, IDeviceContextAccessor deviceContext, ILogger<Program> logger, HttpContext ctx, CancellationToken cancellationToken)
    {
        return HandlerInvoker.RunAsync(logger, nameof(GetForensicIntegrityReport), null, async () =>
        {
            // Both ChatId and MessageId go to the repository as received. RowCount below reflects
            // this full row set in both modes.
            var rows = await repository.GetUnresolvedAttributedBodiesAsync(request.ChatId, request.MessageId, cancellationToken);

            string payload;
            // A MessageId selects single-message mode, in which only the first returned row is
            // formatted, as section 1, and no rows gives an empty payload. For example, three rows
            // still yield one section while RowCount reports 3.
            if (!string.IsNullOrWhiteSpace(request.MessageId))
            {
                payload = rows.Count > 0
                    ? formatter.FormatMessageSection(rows[0], 1)
                    : string.Empty;
            }
            else
            {
                // Without a MessageId the full report is built. The count of chats with failures
                // is fetched separately, the device UDID comes from the current device context,
                // and a blank ChatId is normalised to null before reaching the formatter.
                var totalChatsWithFailures = await repository.GetTotalChatsWithFailuresAsync(cancellationToken);
                var input = new ForensicReportInput
                {
                    ChatId = string.IsNullOrWhiteSpace(request.ChatId) ? null : request.ChatId,
                    DeviceUdid = deviceContext.Current.Device.Udid,
                    AppVersion = ResolveAppVersion(),
                    DecoderVersion = decoder.Version,
                    GeneratedAt = DateTime.UtcNow,
                    Rows = rows,
                    TotalChatsWithFailures = totalChatsWithFailures
                };
                payload = formatter.FormatReport(input);
            }

            return new GetForensicIntegrityReportResponse
            {
                Success = true,
                Payload = payload,
                RowCount = rows.Count
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Reads the informational version attribute from the executing assembly, falling back to
    /// "unknown" when the attribute is absent.
    /// </summary>
    private static string ResolveAppVersion()
    {
        var attribute = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        return attribute?.InformationalVersion ?? "unknown";
    }

    public static Task<IResult> GetChatIdForMessage(GetChatIdForMessageRequest request, IIntegrityRepository repository, ILogger<Program> logger, HttpContext ctx, CancellationToken cancellationToken)
    {
        // MessageId is required here, and blank input yields a 400 result that is passed to
        // RunAsync.
        var validationError = string.IsNullOrWhiteSpace(request.MessageId)
            ? HandlerHelpers.ValidationError("MessageId is required")
            : null;

        return HandlerInvoker.RunAsync(logger, nameof(GetChatIdForMessage), validationError, async () =>
        {
            var chatId = await repository.GetChatIdForMessageAsync(request.MessageId, cancellationToken);

            return new GetChatIdForMessageResponse
            {
                Success = true,
                ChatId = chatId
            };
        }, cancellationToken);
    }
}
