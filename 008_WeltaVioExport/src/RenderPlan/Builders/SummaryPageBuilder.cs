using Microsoft.Extensions.Logging;
using WeltaVio.Core.Enums;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;
using WeltaVio.Core.Models;
using WeltaVio.Core.Rendering;
using WeltaVio.Export.RenderPlan.Models;
using WeltaVio.Export.Packaging;
namespace WeltaVio.Export.RenderPlan.Builders;

/// <summary>
/// Counts here must match what the body renders, so its filters repeat the body filters.
/// </summary>
public static class SummaryPageBuilder
{
    private const string DefaultFontFamily = "default";
    private const string BodyTextColor = "#000000";

    /// <summary>
    /// Builds the summary page plan, or null when the template disables the summary block.
    /// Participant names come from the contacts' display names (falling back to their
    /// identifiers); the date range and message count cover only messages that pass the date
    /// filter and are not reactions or excluded deleted/unsent messages; image and attachment
    /// counts use the filtered attachment list.
    /// </summary>
    /// <param name="request">Export request carrying the chat, messages, and template.</param>
    public static SummaryPagePlan? Build(ExportRequest request)
    {
        // Null tells the caller to leave out the summary page entirely.
        if (!request.Template.SummaryBlock)
        {
            return null;
        }

        var conversationName = request.Chat.DisplayName;
        var participantNames = BuildParticipantNames(request);

        var survivingMessages = request.Messages
            .Where(m => SurvivesBodyFilters(m, request))
            .ToList();
        var dateRange = BuildDateRange(survivingMessages);

        // Attachments use their own filter, so the counts may not line up with the message count.
        var attachments = ExportAttachmentFilter.ApplyMessageFilter(request);
        // Only a lowercase image/ prefix counts; an attachment with no MIME type is not an image.
        var imageCount = attachments.Count(a => a.MimeType?.StartsWith("image/") == true);

        var font = new PlanFont(DefaultFontFamily, request.Template.FontSizeBody, BodyTextColor);

        return new SummaryPagePlan(
            ConversationName: conversationName,
            ParticipantNames: participantNames,
            DateRange: dateRange,
            MessageCount: survivingMessages.Count,
            ImageCount: imageCount,
            AttachmentCount: attachments.Count,
            Font: font);
    }

    private static bool SurvivesBodyFilters(Message message, ExportRequest request)
    {
        // Both date bounds are inclusive; only messages strictly outside them are dropped.
        if (request.FilterFrom.HasValue && message.MessageDate < request.FilterFrom.Value)
        {
            return false;
        }

        if (request.FilterTo.HasValue && message.MessageDate > request.FilterTo.Value)
        {
            return false;
        }

        if (message.MessageType == MessageType.Reactions)
        {
            return false;
        }

        if (message.IsDeleted && !request.Template.IncludeDeletedMessages)
        {
            return false;
        }

        if (message.IsUnsent && !request.Template.IncludeUnsentMessages)
        {
            return false;
        }

        return true;
    }

    private static IReadOnlyList<string> BuildParticipantNames(ExportRequest request)
    {
        // Sorting ignores case, giving a stable order for names that differ only in case.
        return request.ContactsById.Values
            .Select(c => c.DisplayName ?? c.Identifier)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string BuildDateRange(IReadOnlyList<Message> messages)
    {
        // An empty range means no message passed the filters.
        if (messages.Count == 0)
        {
            return string.Empty;
        }

        // The first and last entries are taken as earliest and latest, so the messages must arrive
        // sorted by date.
        var start = messages[0].MessageDate.ToString("MMM d, yyyy");
        var end = messages[^1].MessageDate.ToString("MMM d, yyyy");
        // A single day prints once instead of as a day-to-same-day range.
        return start == end ? start : $"{start} — {end}";
    }
}
