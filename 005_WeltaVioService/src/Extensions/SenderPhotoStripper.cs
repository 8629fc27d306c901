/*
 * Produces a message list in which no entry carries sender photo bytes, without changing the input
 * list or its messages. StripSenderPhotos first scans for any message with photo data and, if
 * there is none, returns the same list instance without allocating. Otherwise it builds a new list
 * in the same order, reusing messages that already lack a photo and replacing the rest with
 * field-by-field copies made by WithoutPhoto.
 */
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.Service.Extensions;

/// <summary>
/// Returns copies of messages with <see cref="MessageDto.SenderPhotoData"/>
/// nulled so the photo bytes don't
/// get serialised into every message row of the web conversation payload.
/// </summary>
internal static class SenderPhotoStripper
{
    /// <summary>
    /// When no message has a photo, the result is the argument itself, so callers must not count on
    /// getting a new list; three photo-less messages come back as the same instance.
    /// </summary>
    public static IReadOnlyList<MessageDto> StripSenderPhotos(IReadOnlyList<MessageDto> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        var needsCopy = false;
        for (var i = 0; i < messages.Count; i++)
        {
            // The scan stops at the first photo found, so the full copy pass runs only when at
            // least one copy is needed.
            if (messages[i].SenderPhotoData != null) { needsCopy = true; break; }
        }
        if (!needsCopy)
        {
            return messages;
        }
        var trimmed = new List<MessageDto>(messages.Count);
        foreach (var m in messages)
        {
            // Count and order are kept; for example, [A without photo, B with photo] becomes [A,
            // copy of B], with A being the same object as before.
            trimmed.Add(m.SenderPhotoData is null ? m : WithoutPhoto(m));
        }
        return trimmed;
    }

    /// <summary>
    /// Every property has to be listed here, because one added to MessageDto but not copied would
    /// come out at its default value in stripped messages. Values are assigned as they are, so any
    /// reference-typed ones are shared with the source rather than cloned.
    /// </summary>
    private static MessageDto WithoutPhoto(MessageDto source) => new()
    {
        MessageId = source.MessageId,
        Content = source.Content,
        MessageDate = source.MessageDate,
        IsSent = source.IsSent,
        IsIMessage = source.IsIMessage,
        SenderContactId = source.SenderContactId,
        SenderName = source.SenderName,
        SenderPhotoData = null,
        AttributedBody = source.AttributedBody,
        DecodedText = source.DecodedText,
        AssociatedMessageGuid = source.AssociatedMessageGuid,
        AssociatedMessageType = source.AssociatedMessageType,
        ReplyToGuid = source.ReplyToGuid,
        AttachmentCount = source.AttachmentCount,
        MessageType = source.MessageType,
        ServiceType = source.ServiceType,
        IsAudioMessage = source.IsAudioMessage,
        AttachmentPreview = source.AttachmentPreview,
        ReactionSummary = source.ReactionSummary,
        ReactionSenderSummary = source.ReactionSenderSummary,
        ReplyToContent = source.ReplyToContent,
        ReplyToSenderName = source.ReplyToSenderName,
        ReplyToMessageDate = source.ReplyToMessageDate,
        ThreadOriginatorGuid = source.ThreadOriginatorGuid,
        ThreadOriginatorPart = source.ThreadOriginatorPart,
        IsEdited = source.IsEdited,
        IsRead = source.IsRead,
        IsUnsent = source.IsUnsent,
        IsDeleted = source.IsDeleted,
        DeletedAt = source.DeletedAt,
        DateEdited = source.DateEdited,
        EditHistory = source.EditHistory,
        ExpressiveSendStyleId = source.ExpressiveSendStyleId,
        IsSentBySiri = source.IsSentBySiri,
        GroupEventType = source.GroupEventType,
        GroupEventData = source.GroupEventData,
        BalloonBundleId = source.BalloonBundleId,
        PayloadData = source.PayloadData,
        LinkPreviewTitle = source.LinkPreviewTitle,
        LinkPreviewDescription = source.LinkPreviewDescription,
        LinkPreviewSiteName = source.LinkPreviewSiteName,
        LinkPreviewImageUrl = source.LinkPreviewImageUrl,
        IsScheduled = source.IsScheduled,
        ScheduledSendTime = source.ScheduledSendTime,
        ReactionDetails = source.ReactionDetails,
        ReactionPills = source.ReactionPills,
        IntegrityResolution = source.IntegrityResolution,
        IntegrityLayoutFingerprint = source.IntegrityLayoutFingerprint,
        IntegrityDiagnosticNote = source.IntegrityDiagnosticNote,
        PollData = source.PollData,
    };
}
