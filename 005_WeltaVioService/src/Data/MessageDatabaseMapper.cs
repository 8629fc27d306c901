/*
 * Maps four record kinds (messages, conversations, contacts and attachments) between SQLite rows
 * and model objects, with one read method and one parameter-binding method for each kind. The read
 * methods look up every column by name through the reader's Get extension, so a query feeding them
 * must select each column they name. The bind methods attach @-named parameters that the caller's
 * SQL text has to reference. Dates travel as text: the read side parses them with the round-trip
 * "O" format, so whatever AddDateTime stores must parse back in that format, or
 * DateTime.ParseExact throws FormatException.
 */
using Microsoft.Data.Sqlite;
using WeltaVio.Core.Enums;
using WeltaVio.Core.Models;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Data;

/// <summary>
/// Holds no state. No method here calls Read() on the reader or executes the command, so the caller
/// must position the reader on a row before reading and must run the command after binding.
/// </summary>
internal static class MessageDatabaseMapper
{
    // Message

    public static Message ReadMessage(SqliteDataReader reader)
    {
        // A DeletedAt of NULL or the text "0" both become null. Any other value must be an
        // "O"-format date string, or parsing throws.
        var deletedAt = reader.Get<string?>("DeletedAt");
        // DateRead only maps NULL to null. Any non-NULL value, "0" included, goes straight to
        // ParseExact and must be an "O"-format date.
        var dateRead = reader.Get<string?>("DateRead");
        var attributedBody = reader.Get<byte[]?>("AttributedBody");

        // A NULL MessageType or AttachmentCount falls back to 0. The enum cast does no range
        // check, so a stored 7 becomes (MessageType)7 even if no member has that value.
        // ScheduledSendTime is read as DateTime? directly rather than parsed from text like the
        // other dates. ReactionSenderSummary goes through GetOptional instead of Get.
        return new Message
        {
            MessageId = reader.Get<string>("MessageId"),
            ChatId = reader.Get<string>("ChatId"),
            SenderContactId = reader.Get<string>("SenderContactId"),
            Content = reader.Get<string>("Content"),
            MessageDate = DateTime.ParseExact(reader.Get<string>("MessageDate"), "O", null),
            IsSent = reader.Get<bool>("IsSent"),
            IsIMessage = reader.Get<bool>("IsIMessage"),
            IsRead = reader.Get<bool>("IsRead"),
            DateRead = dateRead != null ? DateTime.ParseExact(dateRead, "O", null) : null,
            IsDeleted = reader.Get<bool>("IsDeleted"),
            DeletedAt = deletedAt != null && deletedAt != "0"
                ? DateTime.ParseExact(deletedAt, "O", null)
                : null,
            CreatedAt = DateTime.ParseExact(reader.Get<string>("CreatedAt"), "O", null),
            UpdatedAt = DateTime.ParseExact(reader.Get<string>("UpdatedAt"), "O", null),
            AttributedBody = attributedBody,
            DecodedText = reader.Get<string?>("DecodedText"),
            AssociatedMessageGuid = reader.Get<string?>("AssociatedMessageGuid"),
            AssociatedMessageType = reader.Get<int?>("AssociatedMessageType"),
            ReplyToGuid = reader.Get<string?>("ReplyToGuid"),
            IosGuid = reader.Get<string?>("IosGuid"),
            ThreadOriginatorGuid = reader.Get<string?>("ThreadOriginatorGuid"),
            ThreadOriginatorPart = reader.Get<string?>("ThreadOriginatorPart"),
            IsAudioMessage = reader.Get<bool>("IsAudioMessage"),
            MessageType = (MessageType)(reader.Get<int?>("MessageType") ?? 0),
            AttachmentCount = reader.Get<int?>("AttachmentCount") ?? 0,
            AttachmentPreview = reader.Get<string?>("AttachmentPreview"),
            ExpressiveSendStyleId = reader.Get<string?>("ExpressiveSendStyleId"),
            BalloonBundleId = reader.Get<string?>("BalloonBundleId"),
            PayloadData = reader.Get<byte[]?>("PayloadData"),
            DateEdited = reader.Get<string?>("DateEdited"),
            IsEdited = reader.Get<bool>("IsEdited"),
            IsUnsent = reader.Get<bool>("IsUnsent"),
            IsSentBySiri = reader.Get<bool>("IsSentBySiri"),
            ServiceType = reader.Get<string?>("ServiceType"),
            GroupEventType = reader.Get<int?>("GroupEventType"),
            GroupEventData = reader.Get<string?>("GroupEventData"),
            ReactionSummary = reader.Get<string?>("ReactionSummary"),
            ReactionSenderSummary = reader.GetOptional<string?>("ReactionSenderSummary"),
            ReplyToContent = reader.Get<string?>("ReplyToContent"),
            ReplyToSenderName = reader.Get<string?>("ReplyToSenderName"),
            ReplyToSenderContactId = reader.Get<string?>("ReplyToSenderContactId"),
            EditHistory = reader.Get<string?>("EditHistory"),
            LinkPreviewTitle = reader.Get<string?>("LinkPreviewTitle"),
            LinkPreviewDescription = reader.Get<string?>("LinkPreviewDescription"),
            LinkPreviewSiteName = reader.Get<string?>("LinkPreviewSiteName"),
            LinkPreviewImageUrl = reader.Get<string?>("LinkPreviewImageUrl"),
            IsScheduled = reader.Get<bool>("IsScheduled"),
            ScheduledSendTime = reader.Get<DateTime?>("ScheduledSendTime"),
            PollData = reader.Get<string?>("PollData")
        };
    }

    /// <summary>
    /// Binds every column that ReadMessage reads except ReactionSenderSummary, which gets no
    /// parameter here. Date properties go through AddDateTime and flags through AddBool, so their
    /// stored form is whatever those helpers write.
    /// </summary>
    public static void AddMessageParameters(SqliteCommand command, Message message)
    {
        // Each call returns the binder, so all parameters land on the same command in one chain. A
        // null DecodedText is stored as an empty string, so a message written with DecodedText
        // null reads back with "" rather than null. MessageType is bound as its int value, the
        // inverse of the cast in ReadMessage.
        new SqliteParameterBinder(command)
            .Add("@MessageId", message.MessageId)
            .Add("@ChatId", message.ChatId)
            .Add("@SenderContactId", message.SenderContactId)
            .Add("@Content", message.Content)
            .AddDateTime("@MessageDate", message.MessageDate)
            .AddBool("@IsSent", message.IsSent)
            .AddBool("@IsIMessage", message.IsIMessage)
            .AddBool("@IsRead", message.IsRead)
            .AddDateTime("@DateRead", message.DateRead)
            .AddBool("@IsDeleted", message.IsDeleted)
            .AddDateTime("@DeletedAt", message.DeletedAt)
            .AddDateTime("@CreatedAt", message.CreatedAt)
            .AddDateTime("@UpdatedAt", message.UpdatedAt)
            .Add("@AttributedBody", message.AttributedBody)
            .Add("@DecodedText", message.DecodedText ?? string.Empty)
            .Add("@AssociatedMessageGuid", message.AssociatedMessageGuid)
            .Add("@AssociatedMessageType", message.AssociatedMessageType)
            .Add("@ReplyToGuid", message.ReplyToGuid)
            .Add("@IosGuid", message.IosGuid)
            .Add("@ThreadOriginatorGuid", message.ThreadOriginatorGuid)
            .Add("@ThreadOriginatorPart", message.ThreadOriginatorPart)
            .AddBool("@IsAudioMessage", message.IsAudioMessage)
            .Add("@MessageType", (int)message.MessageType)
            .Add("@AttachmentCount", message.AttachmentCount)
            .Add("@AttachmentPreview", message.AttachmentPreview)
            .Add("@ExpressiveSendStyleId", message.ExpressiveSendStyleId)
            .Add("@BalloonBundleId", message.BalloonBundleId)
            .Add("@PayloadData", message.PayloadData)
            .Add("@DateEdited", message.DateEdited)
            .AddBool("@IsEdited", message.IsEdited)
            .AddBool("@IsUnsent", message.IsUnsent)
            .AddBool("@IsSentBySiri", message.IsSentBySiri)
            .Add("@ServiceType", message.ServiceType)
            .Add("@GroupEventType", message.GroupEventType)
            .Add("@GroupEventData", message.GroupEventData)
            .Add("@ReactionSummary", message.ReactionSummary)
            .Add("@ReplyToContent", message.ReplyToContent)
            .Add("@ReplyToSenderName", message.ReplyToSenderName)
            .Add("@ReplyToSenderContactId", message.ReplyToSenderContactId)
            .Add("@EditHistory", message.EditHistory)
            .Add("@LinkPreviewTitle", message.LinkPreviewTitle)
            .Add("@LinkPreviewDescription", message.LinkPreviewDescription)
            .Add("@LinkPreviewSiteName", message.LinkPreviewSiteName)
            .Add("@LinkPreviewImageUrl", message.LinkPreviewImageUrl)
            .AddBool("@IsScheduled", message.IsScheduled)
            .AddDateTime("@ScheduledSendTime", message.ScheduledSendTime)
            .Add("@PollData", message.PollData);
    }

    // Conversation

    public static Conversation ReadConversation(SqliteDataReader reader)
    {
        // LastMessageDate follows the same rule as DeletedAt: NULL or "0" gives null, and anything
        // else must parse in "O" format.
        var lastMessageDate = reader.Get<string?>("LastMessageDate");

        // The LastMessage flags and type are read as nullable values, so NULL summary columns stay
        // null instead of turning into false or 0. IsGroup and ParticipantCount are read as
        // non-nullable values.
        return new Conversation
        {
            ChatId = reader.Get<string>("ChatId"),
            DisplayName = reader.Get<string>("DisplayName"),
            IsGroup = reader.Get<bool>("IsGroup"),
            ParticipantCount = reader.Get<int>("ParticipantCount"),
            CreatedAt = DateTime.ParseExact(reader.Get<string>("CreatedAt"), "O", null),
            UpdatedAt = DateTime.ParseExact(reader.Get<string>("UpdatedAt"), "O", null),
            LastMessageContent = reader.Get<string?>("LastMessageContent"),
            LastMessageDate = lastMessageDate != null && lastMessageDate != "0"
                ? DateTime.ParseExact(lastMessageDate, "O", null)
                : null,
            LastMessageIsIMessage = reader.Get<bool?>("LastMessageIsIMessage"),
            LastMessageType = reader.Get<int?>("LastMessageType"),
            LastMessageServiceType = reader.Get<string?>("LastMessageServiceType"),
            LastMessageHasAttachment = reader.Get<bool?>("LastMessageHasAttachment")
        };
    }

    /// <summary>
    /// HasContact, HasCustomName and NameRemoved are bound here, but ReadConversation does not read
    /// them back.
    /// </summary>
    public static void AddConversationParameters(SqliteCommand command, Conversation conversation)
    {
        // LastMessageIsIMessage and LastMessageHasAttachment pass nullable bools into AddBool, so
        // the binder takes bool? as well as bool.
        new SqliteParameterBinder(command)
            .Add("@ChatId", conversation.ChatId)
            .Add("@DisplayName", conversation.DisplayName)
            .AddBool("@IsGroup", conversation.IsGroup)
            .Add("@ParticipantCount", conversation.ParticipantCount)
            .AddDateTime("@CreatedAt", conversation.CreatedAt)
            .AddDateTime("@UpdatedAt", conversation.UpdatedAt)
            .Add("@LastMessageContent", conversation.LastMessageContent)
            .AddDateTime("@LastMessageDate", conversation.LastMessageDate)
            .AddBool("@LastMessageIsIMessage", conversation.LastMessageIsIMessage)
            .Add("@LastMessageType", conversation.LastMessageType)
            .Add("@LastMessageServiceType", conversation.LastMessageServiceType)
            .AddBool("@LastMessageHasAttachment", conversation.LastMessageHasAttachment)
            .AddBool("@HasContact", conversation.HasContact)
            .AddBool("@HasCustomName", conversation.HasCustomName)
            .AddBool("@NameRemoved", conversation.NameRemoved);
    }

    // Contact

    public static Contact ReadContact(SqliteDataReader reader)
    {
        // A DeletedAt of NULL or "0" becomes null. Any other value must be an "O"-format date.
        var deletedAt = reader.Get<string?>("DeletedAt");

        string? identifier = null;

        // Identifier is selected by column count, not by name. The six columns read below fill six
        // slots, so a seventh column is taken to mean the query also selected Identifier. For
        // example, SELECT ContactId, DisplayName, IsDeleted, DeletedAt, CreatedAt, UpdatedAt gives
        // a FieldCount of 6, skips the lookup and leaves Identifier null.
        if (reader.FieldCount > 6)
        {
            identifier = reader.Get<string?>("Identifier");
        }

        return new Contact
        {
            ContactId = reader.Get<string>("ContactId"),
            Identifier = identifier,
            DisplayName = reader.Get<string>("DisplayName"),
            IsDeleted = reader.Get<bool>("IsDeleted"),
            DeletedAt = deletedAt != null && deletedAt != "0"
                ? DateTime.ParseExact(deletedAt, "O", null)
                : null,
            CreatedAt = DateTime.ParseExact(reader.Get<string>("CreatedAt"), "O", null),
            UpdatedAt = DateTime.ParseExact(reader.Get<string>("UpdatedAt"), "O", null)
        };
    }

    /// <summary>
    /// Identifier is bound whether or not it is null. IsAddressBook and PhotoData are written here,
    /// but ReadContact does not read them back.
    /// </summary>
    public static void AddContactParameters(SqliteCommand command, Contact contact)
    {
        new SqliteParameterBinder(command)
            .Add("@ContactId", contact.ContactId)
            .Add("@Identifier", contact.Identifier)
            .Add("@DisplayName", contact.DisplayName)
            .AddBool("@IsDeleted", contact.IsDeleted)
            .AddDateTime("@DeletedAt", contact.DeletedAt)
            .AddDateTime("@CreatedAt", contact.CreatedAt)
            .AddDateTime("@UpdatedAt", contact.UpdatedAt)
            .AddBool("@IsAddressBook", contact.IsAddressBook)
            .Add("@PhotoData", contact.PhotoData);
    }

    // Attachment

    public static Attachment ReadAttachment(SqliteDataReader reader)
    {
        // A DeletedAt of NULL or "0" becomes null. Any other value must be an "O"-format date.
        var deletedAt = reader.Get<string?>("DeletedAt");
        // A NULL AttachmentType or LivePhotoVariation becomes the enum's zero value, with no range
        // check on other integers. The dimensions and Rotation stay nullable, so missing sizes
        // remain null rather than 0. FileSize is read as a long.
        return new Attachment
        {
            AttachmentId = reader.Get<string>("AttachmentId"),
            MessageId = reader.Get<string>("MessageId"),
            FilePath = reader.Get<string>("FilePath"),
            FileName = reader.Get<string>("FileName"),
            MimeType = reader.Get<string>("MimeType"),
            FileSize = reader.Get<long>("FileSize"),
            IsDeleted = reader.Get<bool>("IsDeleted"),
            DeletedAt = deletedAt != null && deletedAt != "0"
                ? DateTime.ParseExact(deletedAt, "O", null)
                : null,
            CreatedAt = DateTime.ParseExact(reader.Get<string>("CreatedAt"), "O", null),
            UpdatedAt = DateTime.ParseExact(reader.Get<string>("UpdatedAt"), "O", null),
            AttachmentType = (AttachmentType)(reader.Get<int?>("AttachmentType") ?? 0),
            Width = reader.Get<int?>("Width"),
            Height = reader.Get<int?>("Height"),
            RotatedWidth = reader.Get<int?>("RotatedWidth"),
            RotatedHeight = reader.Get<int?>("RotatedHeight"),
            Rotation = reader.Get<int?>("Rotation"),
            IsSticker = reader.Get<bool>("IsSticker"),
            EmojiImageShortDescription = reader.Get<string?>("EmojiImageShortDescription"),
            Uti = reader.Get<string?>("Uti"),
            IsLivePhoto = reader.Get<bool>("IsLivePhoto"),
            IsLivePhotoAuto = reader.Get<bool>("IsLivePhotoAuto"),
            HasVitality = reader.Get<bool>("HasVitality"),
            LivePhotoVariation = (LivePhotoVariation)(reader.Get<int?>("LivePhotoVariation") ?? 0)
        };
    }

    /// <summary>
    /// Both enums are bound as their int values, the inverse of the casts in ReadAttachment. For
    /// example, an AttachmentType whose underlying value is 2 is stored as 2 and reads back as the
    /// same member.
    /// </summary>
    public static void AddAttachmentParameters(SqliteCommand command, Attachment attachment)
    {
        new SqliteParameterBinder(command)
            .Add("@AttachmentId", attachment.AttachmentId)
            .Add("@MessageId", attachment.MessageId)
            .Add("@FilePath", attachment.FilePath)
            .Add("@FileName", attachment.FileName)
            .Add("@MimeType", attachment.MimeType)
            .Add("@FileSize", attachment.FileSize)
            .AddBool("@IsDeleted", attachment.IsDeleted)
            .AddDateTime("@DeletedAt", attachment.DeletedAt)
            .AddDateTime("@CreatedAt", attachment.CreatedAt)
            .AddDateTime("@UpdatedAt", attachment.UpdatedAt)
            .Add("@AttachmentType", (int)attachment.AttachmentType)
            .Add("@Width", attachment.Width)
            .Add("@Height", attachment.Height)
            .Add("@RotatedWidth", attachment.RotatedWidth)
            .Add("@RotatedHeight", attachment.RotatedHeight)
            .Add("@Rotation", attachment.Rotation)
            .AddBool("@IsSticker", attachment.IsSticker)
            .Add("@EmojiImageShortDescription", attachment.EmojiImageShortDescription)
            .Add("@Uti", attachment.Uti)
            .AddBool("@IsLivePhoto", attachment.IsLivePhoto)
            .AddBool("@IsLivePhotoAuto", attachment.IsLivePhotoAuto)
            .AddBool("@HasVitality", attachment.HasVitality)
            .Add("@LivePhotoVariation", (int)attachment.LivePhotoVariation);
    }
}
