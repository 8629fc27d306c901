/*
 * Sorts a message into the display families it needs, as an ordered list that callers can use to
 * choose renderers. Classify runs a fixed sequence of checks over the message and its attachments
 * and appends one family per check that matches, so a single message can carry several families. A
 * system event is the one exception: it ends classification with no other family. The predicates
 * are internal static so they can be called on their own, and HasReactions draws on
 * MessageReactionModel's tapback range.
 */
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models.Dtos;

namespace WeltaVio.App.Client.Components.Messages.MessageRenderers;

internal sealed class MessageContentRenderer : IMessageContentRenderer
{
    public IReadOnlyList<MessageFamily> Classify(
        MessageDto message,
        IReadOnlyList<AttachmentInfo>? attachments)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Treating missing attachments as empty lets the Any checks run without throwing, while
        // message-level flags such as IsAudioMessage still apply.
        attachments ??= [];

        var families = new List<MessageFamily>();

        // A system event is exclusive: the list holds only SystemEvent, and no reply, attachment
        // or status check runs.
        if (HasSystemEvent(message))
        {
            families.Add(MessageFamily.SystemEvent);
            return families;
        }

        // List order follows this check order, so a quoted reply with a video attachment yields
        // QuotedReply, then VideoMessage.
        if (HasQuotedReply(message))
        {
            families.Add(MessageFamily.QuotedReply);
        }

        if (attachments.Any(IsVideo))
        {
            families.Add(MessageFamily.VideoMessage);
        }

        if (attachments.Any(IsAutoReplayLivePhoto))
        {
            families.Add(MessageFamily.LivePhoto);
        }

        if (attachments.Any(IsAnimatedImage))
        {
            families.Add(MessageFamily.AnimatedImage);
        }

        // The == true comparison treats a null flag as false, so audio can come from the flag or
        // from an available audio attachment.
        if (message.IsAudioMessage == true || attachments.Any(IsAudio))
        {
            families.Add(MessageFamily.AudioMessage);
        }

        if (HasBalloonPlugin(message))
        {
            families.Add(MessageFamily.BalloonPlugin);
        }

        if (!string.IsNullOrWhiteSpace(message.PollData))
        {
            families.Add(MessageFamily.Poll);
        }

        if (!string.IsNullOrWhiteSpace(message.ExpressiveSendStyleId))
        {
            families.Add(MessageFamily.SendEffect);
        }

        if (HasMessageStatus(message))
        {
            families.Add(MessageFamily.MessageStatus);
        }

        if (HasReactions(message))
        {
            families.Add(MessageFamily.Reactions);
        }

        // A read receipt applies only to messages this side sent, and only when IsRead is true
        // rather than null.
        if (message.IsSent && message.IsRead == true)
        {
            families.Add(MessageFamily.ReadReceipt);
        }

        return families;
    }

    internal static bool HasReactions(MessageDto message)
        => MessageReactionModel.IsTapback(message.AssociatedMessageType)
            || !string.IsNullOrWhiteSpace(message.ReactionSummary)
            || message.ReactionPills is { Count: > 0 }
            || message.ReactionDetails is { Count: > 0 };

    internal static bool HasQuotedReply(MessageDto message)
        => !string.IsNullOrEmpty(message.ReplyToGuid)
            || !string.IsNullOrEmpty(message.ThreadOriginatorGuid)
            || !string.IsNullOrEmpty(message.ReplyToContent);

    internal static bool HasMessageStatus(MessageDto message)
        => message.IsEdited == true
            || message.IsUnsent == true
            || message.IsScheduled == true
            || message.IsSentBySiri == true;

    internal static bool HasSystemEvent(MessageDto message)
        => message.MessageType == 1;

    /// <summary>
    /// Link preview fields take precedence, so a message with a bundle id and a preview title is
    /// not a balloon plugin.
    /// </summary>
    internal static bool HasBalloonPlugin(MessageDto message)
        => !HasLinkPreview(message)
            && (!string.IsNullOrWhiteSpace(message.BalloonBundleId)
                || message.PayloadData is { Length: > 0 });

    /// <summary>
    /// Uses IsNullOrEmpty, so a whitespace-only title still counts as a preview and still
    /// suppresses a balloon plugin.
    /// </summary>
    private static bool HasLinkPreview(MessageDto message)
        => !string.IsNullOrEmpty(message.LinkPreviewTitle)
            || !string.IsNullOrEmpty(message.LinkPreviewDescription)
            || !string.IsNullOrEmpty(message.LinkPreviewSiteName);

    /// <summary>
    /// A live photo set to auto-replay with a video/ MIME type is counted as LivePhoto, not
    /// VideoMessage.
    /// </summary>
    internal static bool IsVideo(AttachmentInfo attachment)
        => !IsAutoReplayLivePhoto(attachment) && HasMimePrefix(attachment, "video/");

    internal static bool IsAutoReplayLivePhoto(AttachmentInfo attachment)
        => attachment.IsLivePhoto
            && (attachment.IsLivePhotoAuto || attachment.HasVitality);

    internal static bool IsAnimatedImage(AttachmentInfo attachment)
        => HasMimeType(attachment, "image/gif");

    internal static bool IsAudio(AttachmentInfo attachment)
        => HasMimePrefix(attachment, "audio/");

    /// <summary>
    /// Unavailable attachments and null MIME types never match; the comparison ignores case, so
    /// VIDEO/MP4 matches the video/ prefix.
    /// </summary>
    private static bool HasMimePrefix(AttachmentInfo attachment, string prefix)
        => attachment.IsAvailable
            && attachment.MimeType?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true;

    private static bool HasMimeType(AttachmentInfo attachment, string mimeType)
        => attachment.IsAvailable
            && attachment.MimeType?.Equals(mimeType, StringComparison.OrdinalIgnoreCase) == true;
}
