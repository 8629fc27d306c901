/*
 * Converts service-side chat, message, search and contact models into the DTOs returned to
 * clients. Fields are copied one to one, with fixed or fallback values substituted where a source
 * field is absent. The message mapper has five overloads, and each forwards to the next with null
 * for the arguments it lacks, so every path ends in the single full mapping.
 */
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Dtos;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Extensions;

public static class DtoMappers
{
    private const int MaxPreviewLength = 100;

    /// <summary>
    /// Chat carries no message summary here, so the last-message text, unread count and iMessage
    /// flag are fixed defaults, and the chat's update time stands in for the last message date.
    /// </summary>
    public static ChatDto MapChatToDto(Chat chat)
    {
        return new ChatDto
        {
            ChatId = chat.ChatId,
            DisplayName = chat.DisplayName,
            IsGroup = chat.IsGroup,
            LastMessage = string.Empty,
            LastMessageDate = chat.UpdatedAt,
            UnreadCount = 0,
            IsIMessage = false,
        };
    }

    /// <summary>
    /// Each shorter overload supplies null for the trailing reaction arguments, and a null override
    /// later means the message's own reaction summary is kept.
    /// </summary>
    public static MessageDto MapMessageToDto(MessageData message)
    {
        return MapMessageToDto(message, reactionDetails: null, reactionPills: null);
    }

    public static MessageDto MapMessageToDto(MessageData message, IReadOnlyList<ReactionDetail> reactionDetails)
    {
        return MapMessageToDto(message, reactionDetails, reactionPills: null);
    }

    public static MessageDto MapMessageToDto(
        MessageData message,
        IReadOnlyList<ReactionDetail> reactionDetails,
        IReadOnlyDictionary<string, byte[]> reactionPills)
    {
        return MapMessageToDto(message, reactionDetails, reactionPills, reactionSummaryOverride: null);
    }

    public static MessageDto MapMessageToDto(
        MessageData message,
        IReadOnlyList<ReactionDetail> reactionDetails,
        IReadOnlyDictionary<string, byte[]> reactionPills,
        string reactionSummaryOverride)
    {
        return MapMessageToDto(message, reactionDetails, reactionPills, reactionSummaryOverride, null);
    }

    /// <summary>
    /// Only null overrides fall back, so an empty-string override replaces the message's summary
    /// with an empty one. Reaction details and pill images come solely from the arguments, never
    /// from the message, so a call to a shorter overload yields null for both.
    /// </summary>
    public static MessageDto MapMessageToDto(
        MessageData message,
        IReadOnlyList<ReactionDetail> reactionDetails,
        IReadOnlyDictionary<string, byte[]> reactionPills,
        string reactionSummaryOverride,
        string reactionSenderSummaryOverride)
    {
        return new MessageDto
        {
            MessageId = message.MessageId,
            Content = message.Content,
            MessageDate = message.MessageDate,
            IsSent = message.IsSent,
            IsIMessage = message.IsIMessage,
            SenderContactId = message.SenderContactId,
            SenderName = message.SenderName,
            SenderPhotoData = message.SenderPhotoData,
            AttributedBody = message.AttributedBody,
            DecodedText = message.DecodedText,
            AssociatedMessageGuid = message.AssociatedMessageGuid,
            AssociatedMessageType = message.AssociatedMessageType,
            ReplyToGuid = message.ReplyToGuid,
            AttachmentCount = message.AttachmentCount,
            MessageType = message.MessageType,
            ServiceType = message.ServiceType,
            IsAudioMessage = message.IsAudioMessage,
            AttachmentPreview = message.AttachmentPreview,
            ReactionSummary = reactionSummaryOverride ?? message.ReactionSummary,
            ReactionSenderSummary = reactionSenderSummaryOverride ?? message.ReactionSenderSummary,
            ReplyToContent = message.ReplyToContent,
            ReplyToSenderName = message.ReplyToSenderName,
            ReplyToMessageDate = message.ReplyToMessageDate,
            ThreadOriginatorGuid = message.ThreadOriginatorGuid,
            ThreadOriginatorPart = message.ThreadOriginatorPart,
            IsEdited = message.IsEdited,
            IsRead = message.IsRead,
            IsUnsent = message.IsUnsent,
            IsDeleted = message.IsDeleted,
            DeletedAt = message.DeletedAt,
            DateEdited = message.DateEdited,
            EditHistory = message.EditHistory,
            ExpressiveSendStyleId = message.ExpressiveSendStyleId,
            IsSentBySiri = message.IsSentBySiri,
            GroupEventType = message.GroupEventType,
            GroupEventData = message.GroupEventData,
            BalloonBundleId = message.BalloonBundleId,
            PayloadData = message.PayloadData,
            LinkPreviewTitle = message.LinkPreviewTitle,
            LinkPreviewDescription = message.LinkPreviewDescription,
            LinkPreviewSiteName = message.LinkPreviewSiteName,
            LinkPreviewImageUrl = message.LinkPreviewImageUrl,
            IsScheduled = message.IsScheduled,
            ScheduledSendTime = message.ScheduledSendTime,
            ReactionDetails = reactionDetails,
            ReactionPills = reactionPills,
            IntegrityResolution = message.IntegrityResolution,
            IntegrityLayoutFingerprint = message.IntegrityLayoutFingerprint,
            IntegrityDiagnosticNote = message.IntegrityDiagnosticNote,
            PollData = message.PollData
        };
    }

    /// <summary>
    /// A blank chat name is replaced by the chat id, so ChatName "  " with ChatId "chat42" yields
    /// "chat42". A null snippet becomes an empty highlight string.
    /// </summary>
    public static SearchResultDto MapSearchResultToDto(SearchResult result)
    {
        return new SearchResultDto
        {
            MessageId = result.MessageId,
            Content = result.Content,
            MessageDate = result.MessageDate,
            ChatId = result.ChatId,
            ChatName = string.IsNullOrWhiteSpace(result.ChatName) ? result.ChatId : result.ChatName,
            SenderName = result.SenderName,
            HighlightSnippet = result.Snippet ?? string.Empty,
            Rank = result.Rank
        };
    }

    /// <summary>
    /// A null identifier is sent as an empty string, while display name and photo pass through
    /// unchanged, null included.
    /// </summary>
    public static ContactDto MapContactToDto(ContactData contact)
    {
        return new ContactDto
        {
            ContactId = contact.ContactId,
            DisplayName = contact.DisplayName,
            Identifier = contact.Identifier ?? string.Empty,
            PhotoData = contact.PhotoData
        };
    }

    /// <summary>
    /// Blank content yields an empty string and content within the limit is returned as is. Longer
    /// content is cut to maxLength characters with "..." appended, so 150 characters with a limit
    /// of 100 become 103.
    /// </summary>
    private static string TruncateMessagePreview(string content, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(content))
            return string.Empty;

        if (content.Length <= maxLength)
            return content;

        return content[..maxLength] + "...";
    }
}
