using Microsoft.Extensions.Logging;
using QuestPDF.Drawing.Exceptions;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WeltaVio.Core.Diagnostics;
using WeltaVio.Core.Rendering;
using WeltaVio.Export.RenderPlan.Models;
using WeltaVio.Export.Rendering;

namespace WeltaVio.Export.Documents;

/// <summary>
/// Renders one chunk's conversation pane: date headers interleaved with messages,
/// each wrapped in a per-message exception-recovery boundary that downgrades a
/// failing message to <see cref="RenderFailure"/> + a placeholder box instead
/// of aborting the whole document.
/// </summary>
internal sealed class ConversationPageRenderer
{
    private readonly RenderChunkContext _ctx;

    private const float PlaceholderMaxWidthPt = 280f;
    private const float PlaceholderPaddingHorizontalPt = 10f;
    private const float MinPlaceholderTextWidthPt = 24f;

    public ConversationPageRenderer(RenderChunkContext ctx)
    {
        _ctx = ctx;
    }

    /// <summary>
    /// Renders the date headers and message bubbles for messages in
    /// <c>[startIndex, endIndex)</c> into the supplied column. Emits a date
    /// header before the message at each <c>InsertBeforeMessageIndex</c>, then
    /// renders the message inside a per-message exception-recovery boundary.
    /// </summary>
    internal void RenderDateHeadersAndMessages(
        ColumnDescriptor col,
        IReadOnlyList<ITemplateNode> messageNodes,
        IReadOnlyList<MessageRenderContext> messageContexts,
        IReadOnlyList<DateHeaderPlan> dateHeaders,
        int startIndex, int endIndex)
    {
        // endIndex is also capped by messageNodes.Count, so a range running past the list ends
        // early instead of throwing.
        for (int i = startIndex; i < endIndex && i < messageNodes.Count; i++)
        {
            // Date headers are emitted before the safe-mode branch so they appear in both modes.
            EmitDateHeaders(col, dateHeaders, i);

            if (_ctx.ForceAllPlaceholders)
            {
                RenderSafeModeMessage(col, messageContexts, i);
                continue;
            }

            RenderMessageWithRecovery(col, messageNodes, messageContexts, i);
        }
    }

    private static void EmitDateHeaders(
        ColumnDescriptor col, IReadOnlyList<DateHeaderPlan> dateHeaders, int messageIndex)
    {
        // Every header whose index matches is emitted, in list order, so duplicates all render.
        // The whole list is scanned for each message.
        foreach (var header in dateHeaders.Where(d => d.InsertBeforeMessageIndex == messageIndex))
        {
            col.Item().Element(c =>
                c.PaddingTop(header.PaddingAbove)
                 .PaddingBottom(header.PaddingBelow)
                 .AlignCenter()
                 .Text(header.Date)
                 .FontSize(header.Font.Size)
                 .FontColor(PdfTemplateRenderer.ParseColor(header.Font.Color))
                 .Bold());
        }
    }

    /// <summary>
    /// Safe mode renders every message as a placeholder + collects the diagnostic.
    /// </summary>
    private void RenderSafeModeMessage(
        ColumnDescriptor col, IReadOnlyList<MessageRenderContext> messageContexts, int i)
    {
        var ctxSafe = i < messageContexts.Count ? messageContexts[i] : null;
        // Each message in safe mode records the same SafeModeOriginalException, so the failure
        // list gets one entry per message.
        _ctx.Failures.Add(BuildRenderFailure(ctxSafe, _ctx.SafeModeOriginalException, i));

        try
        {
            col.Item().Element(c => RenderFailedMessagePlaceholder(c, ctxSafe?.IsSent ?? false));
        }
        catch (Exception phEx)
        {
            _ctx.Logger.LogWarning(phEx,
                "Safe-mode placeholder render failed at index {MessageIndex}", i);
        }
    }

    /// <summary>
    /// Per-message recovery: wrap each message's render so a throw downgrades
    /// the message instead of aborting the entire PDF. <see cref="OutOfMemoryException"/>,
    /// <see cref="StackOverflowException"/>, <see cref="TaskCanceledException"/>,
    /// and <see cref="OperationCanceledException"/> are NOT caught — they
    /// propagate to the outer cancellation path.
    /// </summary>
    private void RenderMessageWithRecovery(
        ColumnDescriptor col,
        IReadOnlyList<ITemplateNode> messageNodes,
        IReadOnlyList<MessageRenderContext> messageContexts,
        int i)
    {
        try
        {
            col.Item().Element(_ctx.Renderer.Render(messageNodes[i]));
        }
        catch (Exception msgEx) when (
            msgEx is DocumentLayoutException
            || msgEx is InvalidOperationException
            || msgEx is ArgumentException)
        {
            // messageContexts may be shorter than messageNodes. A missing context gives the id
            // "(unknown)", received-side alignment and zeroed counts.
            var msgCtx = i < messageContexts.Count ? messageContexts[i] : null;
            _ctx.Logger.LogWarning(msgEx,
                "Per-message render failed at index {MessageIndex} (MessageId={MessageId}) " +
                "ExceptionType={ExceptionType} ExceptionMessage={ExceptionMessage}",
                i,
                msgCtx?.MessageId ?? "(unknown)",
                msgEx.GetType().FullName,
                msgEx.Message);

            // The failure is recorded before the placeholder is drawn. If the placeholder also
            // throws, the diagnostic is kept even though the message then has no box at all.
            _ctx.Failures.Add(BuildRenderFailure(msgCtx, msgEx, i));

            // A throw from the placeholder is logged and swallowed so the loop carries on with the
            // next message.
            try
            {
                col.Item().Element(c => RenderFailedMessagePlaceholder(c, msgCtx?.IsSent ?? false));
            }
            catch (Exception phEx)
            {
                _ctx.Logger.LogWarning(phEx,
                    "Placeholder render also failed at index {MessageIndex}", i);
            }
        }
    }

    private RenderFailure BuildRenderFailure(MessageRenderContext msgCtx, Exception ex, int messageIndex)
    {
        // Pull the forensic surface from the original Message (attachment MIME
        // types + body length).
        IReadOnlyList<string> mimes = msgCtx != null
            ? _ctx.Request.Attachments
                .Where(a => string.Equals(a.MessageId, msgCtx.MessageId, StringComparison.Ordinal))
                .Select(a => a.MimeType ?? string.Empty)
                .ToList()
            : Array.Empty<string>();

        // The first message with a matching id is used. With no match, the fields taken from it
        // come out null, zero or false.
        var originalMessage = msgCtx == null
            ? null
            : _ctx.Request.Messages.FirstOrDefault(m =>
                string.Equals(m.MessageId, msgCtx.MessageId, StringComparison.Ordinal));

        // A null context leaves MessageDateUtc at default(DateTime) and MessageType null.
        return new RenderFailure
        {
            MessageIndex = messageIndex,
            MessageId = msgCtx?.MessageId ?? "(unknown)",
            MessageDateUtc = msgCtx?.MessageDate ?? default,
            IsSent = msgCtx?.IsSent ?? false,
            AttachmentCount = msgCtx?.AttachmentCount ?? 0,
            AttachmentMimeTypes = mimes,
            MessageType = msgCtx != null ? (int?)msgCtx.MessageType : null,
            AssociatedMessageType = originalMessage?.AssociatedMessageType,
            BalloonBundleId = msgCtx?.BalloonBundleId,
            AttributedBodyLength = originalMessage?.AttributedBody?.Length ?? 0,
            PayloadDataLength = originalMessage?.PayloadData?.Length ?? 0,
            HasReplyTo = !string.IsNullOrEmpty(msgCtx?.ReplyToContent) ||
                         !string.IsNullOrEmpty(originalMessage?.ReplyToGuid),
            HasThreadOriginator = !string.IsNullOrEmpty(originalMessage?.ThreadOriginatorGuid),
            ContentLength = msgCtx?.Content?.Length ?? 0,
            ExceptionType = ex.GetType().FullName ?? ex.GetType().Name,
            ExceptionMessage = ex.Message,
            StackTraceExcerpt = TruncateStackTrace(ex.StackTrace)
        };
    }

    /// <summary>
    /// Renders the per-message "render failed" placeholder box, sized to the
    /// bubble column width and capped at a maximum width.
    /// </summary>
    private void RenderFailedMessagePlaceholder(IContainer container, bool isSent)
    {
        float contentWidthPt = _ctx.BubbleColumnWidthPt;
        // The box is the narrower of 280pt and the bubble column. A 200pt column gives a 200pt
        // box, and a 500pt column gives 280pt.
        float boxMaxWidthPt = Math.Min(PlaceholderMaxWidthPt, contentWidthPt);

        // Keep the inner text measurable: subtract horizontal padding from the
        // clamp floor so QuestPDF can still measure text at the floor.
        float textFloor = MinPlaceholderTextWidthPt;
        // Horizontal padding is dropped to zero once the box minus both sides would be under the
        // 24pt floor, which happens when the box is under 44pt. A 40pt column gives 40 - 20 = 20,
        // below 24, so the padding is 0 and the text keeps the full 40pt.
        float horizPadding = (boxMaxWidthPt - (PlaceholderPaddingHorizontalPt * 2)) >= textFloor
            ? PlaceholderPaddingHorizontalPt
            : 0f;

        (isSent ? container.AlignRight() : container.AlignLeft())
            .PaddingVertical(2)
            .MaxWidth(boxMaxWidthPt)
            .Background("#F2F2F7")
            .Border(0.5f).BorderColor("#D1D1D6")
            .PaddingHorizontal(horizPadding)
            .PaddingVertical(6)
            .Text("Message couldn't be rendered — click \"Show diagnostic\" for details")
            .FontSize(10)
            .FontColor(PdfTemplateRenderer.ParseColor("#8E8E93"))
            .Italic();
    }

    private static string? TruncateStackTrace(string? stackTrace)
    {
        // An empty trace is stored as null, the same as a missing one.
        if (string.IsNullOrEmpty(stackTrace)) return null;
        // The trace is split only on '\n', so any '\r' stays at the end of each line.
        var lines = stackTrace.Split('\n');
        // Only the first 20 lines are kept, so a 25-line trace is cut to 20. A trace of 20 lines
        // or fewer is returned unchanged.
        return lines.Length <= 20 ? stackTrace : string.Join('\n', lines.Take(20));
    }
}
