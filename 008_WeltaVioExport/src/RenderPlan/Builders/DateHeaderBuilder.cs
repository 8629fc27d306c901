using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;
using WeltaVio.Core.Rendering;
using WeltaVio.Export.RenderPlan.Models;

namespace WeltaVio.Export.RenderPlan.Builders;

/// <summary>
/// Turns an ordered message list into day dividers; stateless, so it is safe to call once per
/// export.
/// </summary>
public static class DateHeaderBuilder
{
    private const string DateHeaderGray = "#6d6d72";
    private const string DividerGray = "#c7c7cc";
    private const float PaddingVertical = 8f;

    /// <summary>
    /// Builds one or more <see cref="DateHeaderPlan"/> entries from an ordered sequence
    /// of messages and an <see cref="ExportTemplate"/>. Emits a divider whenever the
    /// message-local calendar day differs from the previous one, plus a leading divider
    /// for the first message in the conversation.
    /// </summary>
    /// <param name="template">Export template containing the date header style configuration.</param>
    /// <param name="messageContexts">Ordered sequence of <see cref="MessageRenderContext"/> to evaluate for date separators.</param>
    /// <returns>A read-only list of <see cref="DateHeaderPlan"/> entries to render.</returns>
    public static IReadOnlyList<DateHeaderPlan> Build(ExportTemplate template, IReadOnlyList<MessageRenderContext> messageContexts)
    {
        // With the style set to None no divider is planned at all, not even the leading one.
        if (template.DateHeaderStyle == DateHeaderStyle.None)
            return Array.Empty<DateHeaderPlan>();

        var headers = new List<DateHeaderPlan>();
        // Holds only the calendar day of the last divider, so later messages on that same day are
        // skipped whatever their time.
        DateTime? lastHeaderDate = null;

        for (int index = 0; index < messageContexts.Count; index++)
        {
            var message = messageContexts[index];
            var messageDate = message.MessageDate;

            if (!ShouldRenderDateHeader(messageDate, lastHeaderDate, template))
                continue;

            // The index is the message position in the given list, so the renderer must insert
            // against that same ordering.
            headers.Add(BuildDateHeader(template, messageDate, index));
            lastHeaderDate = messageDate.Date;
        }

        return headers.AsReadOnly();
    }

    private static DateHeaderPlan BuildDateHeader(ExportTemplate template, DateTime date, int insertBeforeIndex)
    {
        // Format uses the current culture, so day and month names follow the thread's culture.
        var formattedDate = date.ToString("dddd, MMMM d, yyyy");
        var headerFont = new PlanFont("default", template.FontSizeSmall, DateHeaderGray);

        return new DateHeaderPlan(
            Date: formattedDate,
            InsertBeforeMessageIndex: insertBeforeIndex,
            Font: headerFont,
            ShowDividerLine: false,
            DividerColor: DividerGray,
            PaddingAbove: PaddingVertical,
            PaddingBelow: PaddingVertical);
    }

    private static bool ShouldRenderDateHeader(
        DateTime messageDate,
        DateTime? lastHeaderDate,
        ExportTemplate template)
    {
        if (template.DateHeaderStyle == DateHeaderStyle.None)
            return false;

        // The first message always gets a divider, even when the list has one message; an empty
        // list yields no dividers.
        if (!lastHeaderDate.HasValue)
            return true;

        // Compares whole days only; out-of-order input can produce a second divider for a day
        // already shown.
        return messageDate.Date != lastHeaderDate.Value.Date;
    }
}
