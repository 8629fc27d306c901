using WeltaVio.Core.Enums;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Export;

namespace WeltaVio.Export.Packaging;

/// <summary>
/// Attachment inclusion by export window and message visibility policy (full-res media
/// only; thumbnails are handled separately).
/// </summary>
public static class ExportAttachmentFilter
{
    /// <summary>
    /// Returns attachments the PDF and ZIP must embed/extract: full-res attachments whose
    /// <see cref="ExportAttachmentInfo.MessageId"/> survives date + deleted/unsent policy.
    /// Excludes <see cref="MessageType.ThreadOriginator"/> messages.
    /// </summary>
    public static IReadOnlyList<ExportAttachmentInfo> ApplyMessageFilter(ExportRequest request)
    {
        ExportTemplate t = request.Template;
        HashSet<string> exportableMessageIds = new(StringComparer.Ordinal);

        foreach (Core.Models.Message msg in request.Messages)
        {
            // The date bounds are inclusive; only messages strictly outside them are dropped.
            if (request.FilterFrom is { } from && msg.MessageDate < from)
            {
                continue;
            }

            if (request.FilterTo is { } to && msg.MessageDate > to)
            {
                continue;
            }

            // Thread originators never contribute attachments, whatever the template says.
            if (msg.MessageType == MessageType.ThreadOriginator)
            {
                continue;
            }

            if (msg.IsDeleted && !t.IncludeDeletedMessages)
            {
                continue;
            }

            if (msg.IsUnsent && !t.IncludeUnsentMessages)
            {
                continue;
            }

            exportableMessageIds.Add(msg.MessageId);
        }

        List<ExportAttachmentInfo> result = new(request.Attachments.Count);
        foreach (ExportAttachmentInfo att in request.Attachments)
        {
            // Attachments with no message id are always excluded.
            if (string.IsNullOrEmpty(att.MessageId) || !exportableMessageIds.Contains(att.MessageId))
            {
                continue;
            }

            result.Add(att);
        }

        return result;
    }
}
