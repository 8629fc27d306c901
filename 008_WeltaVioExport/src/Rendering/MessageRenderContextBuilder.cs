/*
 * Turns an export request's decoded messages into the per-bubble render contexts that the PDF
 * renderer reads, in one pass over the message list. Before the loop, BuildAll computes shared
 * lookups once: poll events by message id, the filtered attachments with their archive names, and
 * hyperlink and locator maps keyed by local file path. Each message that passes the filters goes
 * through helpers for grouping position, avatar and sender-name visibility, media, contact cards,
 * link previews, reactions and sticker images. When redactions exist for it, the finished context
 * is then passed through redaction. Body text always comes from GetDisplayText, so content,
 * preview URL extraction and the URL-only check all see the same string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WeltaVio.Core.Enums;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Enums;
using WeltaVio.Core.Models.Export;
using WeltaVio.Core.Models.Redaction;
using WeltaVio.Core.Polls;
using WeltaVio.Core.Rendering;
using WeltaVio.Core.Utilities;
using WeltaVio.Core.Utilities.AttributedBody;
using WeltaVio.Decoders.Heuristic;
using WeltaVio.Export.Packaging;
using WeltaVio.Export.Rendering;
using WeltaVio.Export.RenderPlan.Builders;
using Shared.Environment;
using System.Linq;
using System.Text.Json;

namespace WeltaVio.Export.Rendering;

/// <summary>
/// Maps decoded <see cref="WeltaVio.Core.Models.Message"/> records to
/// <see cref="Core.Rendering.MessageRenderContext"/> instances consumed by the PDF renderer:
/// message assembly, attachment filtering, link-preview construction, poll-event resolution,
/// reaction sticker preparation, and redaction application.
/// </summary>
public static class MessageRenderContextBuilder
{
    /// <summary>
    /// Used whenever BuildAll gets no decoder. Because the field is static, one instance serves
    /// every call.
    /// </summary>
    private static readonly IAttributedBodyDecoder DefaultDecoder = new HeuristicAttributedBodyDecoder();

    /// <summary>MIME type for standard v-card (RFC 6350) attachments.</summary>
    private const string VCardMimeType = "text/vcard";

    /// <summary>
    /// Alternative v-card MIME type. Functionally identical to
    /// <see cref="VCardMimeType"/> for parsing purposes.
    /// </summary>
    private const string VCardMimeTypeLegacy = "text/x-vcard";

    /// <summary>
    /// Per-file safety cap for v-card sources. Anything larger is skipped and falls through to
    /// the raw-filename renderer rather than being parsed.
    /// </summary>
    private const long MaxVCardFileSizeBytes = 4_194_304; // 4 MB

    /// <summary>Base PDF point width multiplied by <see cref="ExportTemplate.ImageScale"/> before display clamping.</summary>
    internal const float BaseImageWidthPt = 140f;

    /// <summary>Base PDF point height multiplied by <see cref="ExportTemplate.ImageScale"/> after width clamping.</summary>
    internal const float BaseImageHeightPt = 105f;

    /// <summary>Minimum multiplier for <see cref="ExportTemplate.ImageScale"/>.</summary>
    internal const double MinImageScale = 0.25;

    /// <summary>Maximum multiplier for <see cref="ExportTemplate.ImageScale"/>.</summary>
    internal const double MaxImageScale = 2.0;

    /// <summary>Minimum size of a plugin payload attachment used as a link-preview thumbnail.</summary>
    private const long MinimumLinkPreviewThumbnailBytes = 10_000;
    /// <summary>
    /// These are the AssociatedMessageType values that BuildStickerRenderData prepares images for.
    /// Reactions of any other type are skipped there.
    /// </summary>
    private const int StickerReactionType = 1000;
    private const int GenmojiReactionType = 2007;
    /// <summary>
    /// Limit on sticker source bytes: 20 × 1024 × 1024 = 20,971,520. A larger source produces no
    /// sticker render data.
    /// </summary>
    private const int MaxStickerSourceBytes = 20 * 1024 * 1024;

    /// <summary>
    /// Converts decoded message models into render contexts for
    /// <see cref="PdfTemplateRenderer"/>. Messages outside the date filter, system rows, and
    /// deleted or unsent messages excluded by the template are skipped.
    /// </summary>
    public static IReadOnlyList<MessageRenderContext> BuildAll(ExportRequest request, IAttributedBodyDecoder? decoder = null)
    {
        // The chosen decoder is passed to every helper that needs body text, so all of them decode
        // the same way.
        var effectiveDecoder = decoder ?? DefaultDecoder;
        var results = new List<MessageRenderContext>();
        // Holds the message examined just before the current one, including messages the loop
        // skips, because every skip branch also assigns it. ShouldShowSenderName compares against
        // it.
        Message? prev = null;
        // Counts emitted contexts only. It is incremented only inside the IncludeMessageIndex
        // conditional in the initializer below, so the first exported message gets 1.
        var messageIndex = 0;
        // Built from the full message list before any filtering, so session grouping and adjacency
        // also see rows that the loop below skips.
        var pollEvents = BuildPollEvents(request.Messages, request.ContactsById);

        // Attachment filtering and naming run only when full-resolution links or locators are
        // requested. Otherwise fileInfos is empty, and both maps below come out empty.
        IReadOnlyList<ExportAttachmentInfo> attachments = (request.Template.IncludeFullResAttachments || request.Template.ShowAttachmentLocators)
            ? ExportAttachmentFilter.ApplyMessageFilter(request)
            : Array.Empty<ExportAttachmentInfo>();
        // Each tuple pairs a source file's local path with its archive name and an optional
        // derivative archive name.
        var fileInfos = attachments.Count > 0
            ? MediaFileNamer.ComputeWithDerivatives(attachments)
            : new List<(string LocalFilePath, string ArchiveName, string? DerivativeArchiveName)>();

        // Link keys compare case-insensitively. The target is "media/" plus the primary archive name,
        // which every export writes (a HEIC's PNG derivative exists only when it could be decoded).
        var hyperlinksByPath = request.Template.IncludeFullResAttachments
            ? fileInfos.ToDictionary(p => p.LocalFilePath, p => "media/" + p.ArchiveName, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // BuildMediaAttachments looks locators up by LocalFilePath. When locators are off, this
        // empty map makes every lookup miss.
        var locatorsByPath = request.Template.ShowAttachmentLocators
            ? ExportLocatorFormatter.BuildLocatorMap(fileInfos)
            : new Dictionary<string, string>();

        // The loop indexes request.Messages directly so that the position and last-sent helpers
        // can inspect neighbours by index, whether or not those neighbours are emitted.
        for (var messageIndex_ = 0; messageIndex_ < request.Messages.Count; messageIndex_++)
        {
            var message = request.Messages[messageIndex_];
            // Both date bounds are exclusive comparisons, so a message dated exactly at FilterFrom
            // or FilterTo is kept. Each skip still sets prev before continuing.
            if (request.FilterFrom.HasValue && message.MessageDate < request.FilterFrom.Value)
            {
                prev = message;
                continue;
            }

            if (request.FilterTo.HasValue && message.MessageDate > request.FilterTo.Value)
            {
                prev = message;
                continue;
            }

            // Only MessageType.System rows are dropped here. SystemEvent rows are kept and flagged
            // through IsSystemEvent below.
            if (message.MessageType == MessageType.System)
            {
                prev = message;
                continue;
            }

            // A message that is both deleted and unsent must be allowed by both template switches
            // to be emitted.
            if (message.IsDeleted && !request.Template.IncludeDeletedMessages)
            {
                prev = message;
                continue;
            }

            if (message.IsUnsent && !request.Template.IncludeUnsentMessages)
            {
                prev = message;
                continue;
            }

            var contact = GetContact(request.ContactsById, message.SenderContactId);
            // Position depends only on the immediate neighbours in request.Messages, including any
            // that this loop does not emit.
            var position = GetSequencePosition(request.Messages, messageIndex_);
            var showAvatar = ShouldShowAvatar(request.Template, request.Chat.IsGroup, message, position);
            var showSenderName = ShouldShowSenderName(request.Template, request.Chat.IsGroup, message, prev);
            // Matches on MessageId against every request attachment, not against the filtered
            // attachment list, so vCards and stickers are still found when attachment export is
            // off.
            var messageAttachments = request.Attachments.Where(a => a.MessageId == message.MessageId).ToList();
            var mediaAttachments = BuildMediaAttachments(request.Template, messageAttachments, hyperlinksByPath, locatorsByPath);
            var contactCards = BuildContactCards(messageAttachments);
            // The decoder is passed along because the preview URL is taken from the decoded
            // display text.
            var linkPreviews = BuildLinkPreviews(request.Template, message, effectiveDecoder, request.LinkPreviewThumbnailPaths, messageAttachments);
            var reactions = BuildReactions(request.Template, message);

            string? dateHeaderText = null;
            string? deliveryReceiptText = null;
            // Only the latest sent, non-System, non-PollVote message in the whole list qualifies.
            // For example, with sent rows at indexes 3 and 7, only index 7 can carry a receipt.
            if (message.IsSent && request.Template.IncludeDeliveryStatus && IsLastSentMessageInList(request.Messages, messageIndex_))
            {
                // Single status line under the most recent owner bubble. A captured read
                // receipt takes precedence over plain delivered.
                deliveryReceiptText = message.IsRead ? "Read" : "Delivered";
            }

            // Returns an empty string when the template hides timestamps.
            var formattedDateTime = FormatTimestamp(request.Template, message.MessageDate);
            var serviceBadge = request.Template.IncludeServiceBadge && !string.IsNullOrEmpty(message.ServiceType)
                ? message.ServiceType
                : null;

            // The sender label falls back from contact display name, to contact identifier, to the
            // name stored on the message. It is null whenever the name is hidden for this bubble.
            string? senderName = showSenderName ? (contact?.DisplayName ?? contact?.Identifier ?? message.SenderName) : null;

            var isSystemEvent = message.MessageType == MessageType.SystemEvent;
            IReadOnlyDictionary<string, ReactionStickerRenderData?>? stickerRenderDataByReactionGuid = null;
            // Sticker images are prepared only when reactions carry details and the mode is not
            // text-only. This avoids file reads and image decoding in every other case.
            if (message.ReactionDetails is { Count: > 0 } && request.Template.ReactionRenderMode != ReactionRenderMode.TextOnly)
            {
                stickerRenderDataByReactionGuid = BuildStickerRenderData(message.ReactionDetails, request.Attachments);
            }

            // The avatar, reaction and timestamp visibility flags and the styling values in the
            // context below are all taken from this result, not read from the template directly.
            var templateOverrides = MessageRenderContextFactory.ResolveTemplateOverrides(
                template: request.Template,
                isSent: message.IsSent,
                isIMessage: message.IsIMessage,
                showAvatar: showAvatar,
                showReactions: request.Template.IncludeReactions,
                showDateTime: request.Template.ShowTimestamps,
                receivedBubbleColorOverride: null,
                receivedBubbleTextColorOverride: null);

            // Several fields reuse the same fallback chain as the sender label. DateHeaderText is
            // always null here, with ShowDateHeader false.
            var ctx = new MessageRenderContext
            {
                MessageId = message.MessageId,
                IsSent = message.IsSent,
                IsIMessage = message.IsIMessage,
                MessageType = message.MessageType,
                Content = GetDisplayText(message, effectiveDecoder),
                SenderName = senderName,
                ShowSenderName = request.Template.IncludeSenderNames,
                PlaceholderSenderName = contact?.DisplayName ?? contact?.Identifier ?? message.SenderName,
                OwnerName = message.IsSent ? (contact?.DisplayName ?? message.SenderName) : null,
                MessageDate = message.MessageDate,
                SequencePosition = position,
                ShowAvatar = templateOverrides.ShowAvatar,
                ShowAvatarSpacer = !message.IsSent && !templateOverrides.ShowAvatar,
                IsLastSentMessage = IsLastSentMessageInList(request.Messages, messageIndex_),
                DeliveryReceiptText = deliveryReceiptText,
                AvatarInitials = GetInitials(contact?.DisplayName ?? contact?.Identifier ?? message.SenderName),
                AvatarPhotoData = contact?.PhotoData,
                ShowDateHeader = false,
                DateHeaderText = dateHeaderText,
                IsReply = !string.IsNullOrEmpty(message.ThreadOriginatorGuid) || !string.IsNullOrEmpty(message.ReplyToGuid) || !string.IsNullOrEmpty(message.ReplyToContent),
                ShowReplyDetail = request.Template.IncludeInlineReplies,
                ReplyToContent = request.Template.IncludeInlineReplies ? message.ReplyToContent : null,
                ReplyToThumbnail = request.Template.IncludeInlineReplies ? ResolveReplyThumbnail(request, message) : null,
                ReplyToSenderName = request.Template.IncludeInlineReplies ? message.ReplyToSenderName : null,
                Reactions = reactions,
                AttachmentMedia = mediaAttachments,
                ContactCards = contactCards,
                IsLoadingImages = false,
                LinkPreviews = linkPreviews,
                ContentIsUrlOnly = IsUrlOnlyBody(message, linkPreviews, effectiveDecoder),
                DetectedUrls = Array.Empty<string>(),
                ShowLinkPreviewUrl = request.Template.IncludeLinkPreviewUrl,
                IsEdited = message.IsEdited,
                IsUnsent = message.IsUnsent,
                IsSiriMessage = message.IsSentBySiri,
                IsAudioMessage = message.IsAudioMessage,
                IsSystemEvent = isSystemEvent,
                ExpressiveSendStyleId = message.ExpressiveSendStyleId,
                GroupEventData = message.GroupEventData,
                GroupEventType = message.GroupEventType,
                ServiceTypeBadge = serviceBadge,
                UnsentDisplayText = message.IsUnsent ? BuildUnsentText(message, contact) : null,
                EditHistory = request.Template.IncludeEditHistory ? message.EditHistory : null,
                FormattedDateTime = formattedDateTime,
                BubbleColorOverride = templateOverrides.BubbleColorOverride,
                SentBubbleTextColorOverride = templateOverrides.SentBubbleTextColorOverride,
                ReceivedBubbleTextColorOverride = templateOverrides.ReceivedBubbleTextColorOverride,
                BubbleBorder = templateOverrides.BubbleBorder,
                AvatarBackgroundColorOverride = templateOverrides.AvatarBackgroundColorOverride,
                AvatarTextColorOverride = templateOverrides.AvatarTextColorOverride,
                ReactionDetails = message.ReactionDetails,
                ReactionRenderMode = request.Template.ReactionRenderMode,
                StickerRenderDataByReactionGuid = stickerRenderDataByReactionGuid,
                ReactionEmojiPngsByGlyph = message.ReactionPills,
                ReactionPillBackgroundColor = templateOverrides.ReactionPillBackgroundColor,
                ReactionPillForegroundColor = templateOverrides.ReactionPillForegroundColor,
                ReactionPillBorderColor = templateOverrides.ReactionPillBorderColor,
                MessageIndex = request.Template.IncludeMessageIndex ? ++messageIndex : null,
                TimestampInBubble = true,
                ShowDateTime = templateOverrides.ShowDateTime,
                ShowReactions = templateOverrides.ShowReactions,
                IsGroupChat = request.Chat.IsGroup,
                BubbleStyle = templateOverrides.BubbleStyle,
                FontSizeScale = templateOverrides.FontSizeScale,
                MessageSpacing = templateOverrides.MessageSpacing,
                DateHeaderStyle = templateOverrides.DateHeaderStyle,
                ReactionDetailLevel = templateOverrides.ReactionDetailLevel,
                BalloonBundleId = message.BalloonBundleId,
                IosGuid = message.IosGuid,
                PollData = message.PollData,
                PollEvent = pollEvents.TryGetValue(message.MessageId, out var evt) ? evt : null
            };

            // Redaction runs last, over the finished context. It is applied only when the entry
            // marks the whole message or has at least one span; an entry with neither leaves ctx
            // as built.
            if (request.EffectiveRedactions is { Count: > 0 } effectiveRedactions
                && effectiveRedactions.TryGetValue(message.MessageId, out var effective)
                && effective is not null
                && (effective.WholeMessageRedacted || effective.Spans.Count > 0))
            {
                ctx = RedactionContextApplier.Apply(ctx, effective);
            }

            // Appended in the order of request.Messages, so output order follows input order minus
            // the skipped rows.
            results.Add(ctx);
            prev = message;
        }

        return results.AsReadOnly();
    }

    // ═════════════════════════════════════════════════════════════
    // Poll event resolution
    //
    // Polls span multiple rows: the creation, then per-option votes. PollSessionResolver
    // folds these into a single PollEvent per row, which the renderer reads as
    // ctx.PollEvent. The lookup is computed once per export so per-message rendering stays
    // O(1) instead of rescanning.
    // ═════════════════════════════════════════════════════════════

    /// <summary>
    /// Walks <paramref name="messages"/>, picks out poll-balloon rows, groups them by their
    /// embedded session identifier, and resolves each session into
    /// <see cref="PollEvent"/> entries. Returned dictionary is keyed by <c>MessageId</c> so the
    /// render loop can attach the right event to each poll bubble in O(1).
    /// </summary>
    private static IReadOnlyDictionary<string, PollEvent> BuildPollEvents(
        IReadOnlyList<Message> messages,
        IReadOnlyDictionary<string, ExportContactInfo> contactsById)
    {
        // Bucket poll-balloon rows by session ID in a single sweep over the message list.
        var byChat = new Dictionary<string, List<(Message Row, string SessionId)>>(StringComparer.Ordinal);
        // One sweep buckets poll rows by session id. A row belongs to exactly one bucket.
        foreach (var m in messages)
        {
            // A row qualifies only when it is a Poll or PollVote type, its balloon bundle id
            // passes IsPollBalloon, and its payload is non-empty.
            if (m.MessageType != MessageType.Poll && m.MessageType != MessageType.PollVote) { continue; }
            if (!PollPayloadDecoder.IsPollBalloon(m.BalloonBundleId)) { continue; }
            if (m.PayloadData is not { Length: > 0 }) { continue; }
            // Creation decoding is tried first, then vote decoding. A row whose payload yields a
            // session id under neither is left out of every poll event.
            var sessionId = PollPayloadDecoder.TryDecodePollCreation(m.PayloadData)?.SessionIdentifier
                ?? PollPayloadDecoder.TryDecodePollVote(m.PayloadData)?.SessionIdentifier;
            if (sessionId is null) { continue; }
            if (!byChat.TryGetValue(sessionId, out var bucket))
            {
                bucket = new List<(Message Row, string SessionId)>();
                byChat[sessionId] = bucket;
            }

            bucket.Add((m, sessionId));
        }

        // When no poll rows exist, return at once and skip the ordering pass below.
        if (byChat.Count == 0)
        {
            return new Dictionary<string, PollEvent>();
        }

        // results maps each resolved message id to its event. rowSession maps the same id back to
        // its session id for the adjacency pass.
        var results = new Dictionary<string, PollEvent>(StringComparer.Ordinal);
        var rowSession = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach ((string sessionId, List<(Message Row, string SessionId)> rows) in byChat)
        {
            // Rows within a session are ordered by MessageDate before resolution. List.Sort is not
            // stable, so rows with identical dates may come in either order.
            rows.Sort((a, b) => a.Row.MessageDate.CompareTo(b.Row.MessageDate));
            var sessionRows = new List<PollSessionResolver.SessionRow>(rows.Count);
            foreach ((Message row, string _) in rows)
            {
                // Looks up the contact only when both the map and the sender id are non-null. The
                // name then falls back through display name, identifier and row name, and finally
                // to "Me" for the owner's rows or null otherwise.
                ExportContactInfo? sender = contactsById is not null
                    && row.SenderContactId is not null
                    && contactsById.TryGetValue(row.SenderContactId, out var found)
                    ? found
                    : null;
                var senderName = sender?.DisplayName ?? sender?.Identifier ?? row.SenderName ?? (row.IsSent ? "Me" : null);
                // Resolver rows carry UTC times. Utc-kind dates pass unchanged; Local and
                // Unspecified dates go through ToUniversalTime, which treats Unspecified as local
                // time.
                sessionRows.Add(new PollSessionResolver.SessionRow(
                    row.MessageId,
                    row.MessageDate.Kind == DateTimeKind.Utc ? row.MessageDate : row.MessageDate.ToUniversalTime(),
                    row.PayloadData,
                    senderName));
            }

            // Every key the resolver returns is recorded both as an event and in the session map,
            // so the two dictionaries share the same key set.
            foreach (KeyValuePair<string, PollEvent> resolved in PollSessionResolver.Resolve(sessionRows))
            {
                results[resolved.Key] = resolved.Value;
                rowSession[resolved.Key] = sessionId;
            }
        }

        // Adjacency flags are computed over the export's message order, using the
        // per-message session IDs resolved above.
        var order = new List<string>(messages.Count);
        // The order list covers every message in export order, including rows the render loop
        // later skips.
        foreach (var m in messages)
        {
            order.Add(m.MessageId);
        }

        // The adjacency pass receives the events, the full order and each event's session, and its
        // return value is the final lookup.
        return PollSessionResolver.ApplyAdjacencyFlags(results, order, rowSession);
    }

    // ═════════════════════════════════════════════════════════════════════════════
    // Helpers
    // ═════════════════════════════════════════════════════════════════════════════

    private static BubbleSequencePosition GetSequencePosition(IReadOnlyList<Message> messages, int index)
    {
        // A neighbour continues the run when it has the same SenderContactId and is neither System
        // nor PollVote. Two null sender ids compare equal. For senders A, A, A, B the positions
        // are First, Middle, Last, Single.
        var current = messages[index];
        var hasPrev = index > 0 && messages[index - 1].SenderContactId == current.SenderContactId
            && messages[index - 1].MessageType != MessageType.System
            && messages[index - 1].MessageType != MessageType.PollVote;
        var hasNext = index < messages.Count - 1 && messages[index + 1].SenderContactId == current.SenderContactId
            && messages[index + 1].MessageType != MessageType.System
            && messages[index + 1].MessageType != MessageType.PollVote;

        // The tuple switch covers all four boolean combinations, so every input maps to a
        // position.
        return (hasPrev, hasNext) switch
        {
            (false, false) => BubbleSequencePosition.Single,
            (false, true) => BubbleSequencePosition.First,
            (true, true) => BubbleSequencePosition.Middle,
            (true, false) => BubbleSequencePosition.Last
        };
    }

    /// <summary>
    /// Avatars appear only on received bubbles, only when photos or initials are enabled, and only
    /// on the first bubble of a run or on a lone bubble.
    /// </summary>
    private static bool ShouldShowAvatar(ExportTemplate template, bool isGroupChat, Message message, BubbleSequencePosition position)
    {
        if (message.IsSent)
        {
            return false;
        }

        if (!template.ShowProfilePhotos && !template.ShowAvatarInitials)
        {
            return false;
        }

        return position == BubbleSequencePosition.First || position == BubbleSequencePosition.Single;
    }

    /// <summary>
    /// Sent messages never get a name. With IncludeSenderNames off, group chats still name senders
    /// and one-to-one chats do not. With it on, EveryMessage names every bubble, and any other
    /// frequency names a bubble only when the sender differs from prev.
    /// </summary>
    private static bool ShouldShowSenderName(ExportTemplate template, bool isGroupChat, Message message, Message? prev)
    {
        if (message.IsSent)
        {
            return false;
        }

        if (!template.IncludeSenderNames)
        {
            return isGroupChat;
        }

        if (template.SenderNameFrequency == SenderNameFrequency.EveryMessage)
        {
            return true;
        }

        // prev is null for the first message, so a message with a non-null sender id is named. For
        // example, prev "c1" with current "c1" gives false, and current "c2" gives true.
        return prev?.SenderContactId != message.SenderContactId;
    }

    /// <summary>
    /// Scans forward from index. Later System and PollVote rows do not count as newer sent
    /// messages, so a sent poll vote after the last normal sent bubble leaves the receipt on that
    /// bubble.
    /// </summary>
    private static bool IsLastSentMessageInList(IReadOnlyList<Message> messages, int index)
    {
        if (!messages[index].IsSent)
        {
            return false;
        }

        for (var i = index + 1; i < messages.Count; i++)
        {
            if (messages[i].IsSent && messages[i].MessageType != MessageType.System && messages[i].MessageType != MessageType.PollVote)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Produces one entry per vCard attachment, parsed when possible. An entry without parsed data
    /// keeps only the file name for the renderer's fallback.
    /// </summary>
    private static IReadOnlyList<ContactCardContext> BuildContactCards(
        List<ExportAttachmentInfo> attachments)
    {
        if (attachments.Count == 0)
        {
            return Array.Empty<ContactCardContext>();
        }

        var vCards = attachments.Where(a => IsVCardMimeType(a.MimeType)).ToList();
        if (vCards.Count == 0)
        {
            return Array.Empty<ContactCardContext>();
        }

        var cards = new List<ContactCardContext>(vCards.Count);
        foreach (var attachment in vCards)
        {
            // Prefers the attachment's FileName, then the file-name part of LocalFilePath, and is
            // null when neither exists.
            var fileName = attachment.FileName
                ?? (string.IsNullOrEmpty(attachment.LocalFilePath) ? null : Path.GetFileName(attachment.LocalFilePath));

            VCardData? data = null;
            try
            {
                // Parsed only when the path exists and the file is at most 4,194,304 bytes. A
                // larger or missing file gets the fallback entry without any read.
                if (!string.IsNullOrEmpty(attachment.LocalFilePath)
                    && File.Exists(attachment.LocalFilePath)
                    && new FileInfo(attachment.LocalFilePath).Length <= MaxVCardFileSizeBytes)
                {
                    var raw = File.ReadAllText(attachment.LocalFilePath);
                    data = VCardParser.Parse(raw);
                }
            }
            catch
            {
                // Unreadable / permission-denied / binary content — leave data null so the
                // renderer falls back to the generic icon + filename presentation. A bad card
                // must never abort the rest of the message's attachment stack.
                data = null;
            }

            if (data is null)
            {
                // Renderer falls back to the filename presentation;
                // still push an entry so each vCard attachment is accounted for.
                cards.Add(new ContactCardContext(null, null,
                    Array.Empty<ContactCardPhone>(), Array.Empty<ContactCardEmail>(), null, fileName));
                continue;
            }

            // Phones and emails are copied into renderer record types, so the context does not
            // hold the parser's own types.
            cards.Add(new ContactCardContext(
                FullName: data.FullName,
                StructuredName: data.StructuredName,
                Phones: data.Phones.Select(p => new ContactCardPhone(p.Number, p.Label)).ToList(),
                Emails: data.Emails.Select(e => new ContactCardEmail(e.Address, e.Label)).ToList(),
                PhotoData: data.Photo,
                FallbackFileName: fileName,
                Organization: data.Organization,
                PostalAddress: data.PostalAddress));
        }

        return cards;
    }

    /// <summary>
    /// A null MIME type compares unequal to both constants, so it is not treated as a vCard. The
    /// comparison ignores case.
    /// </summary>
    private static bool IsVCardMimeType(string? mimeType) =>
        string.Equals(mimeType, VCardMimeType, StringComparison.OrdinalIgnoreCase)
        || string.Equals(mimeType, VCardMimeTypeLegacy, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the source file of the attachment is still on disk AND its generated
    /// thumbnail is present.
    /// </summary>
    private static bool IsRenderableOnDevice(ExportAttachmentInfo attachment) =>
        File.Exists(attachment.LocalFilePath ?? string.Empty) && attachment.ThumbnailPath is not null && File.Exists(attachment.ThumbnailPath);

    /// <summary>
    /// Bitmap box (width, height) in PDF points for a given scale, clamped to the bubble content width.
    /// </summary>
    internal static (float MaxPointWidth, float MaxPointHeight) ScaledImageBounds(ExportTemplate template, double scale)
    {
        // Scale is clamped to 0.25–2.0, width is clamped to the bubble content width and at least
        // 1 point, and height is always width × 0.75. For example, scale 1.0 gives 140 × 105, and
        // scale 3.0 gives 280 wide, then 250 × 187.5 if the bubble allows 250.
        var s = Math.Clamp(scale, MinImageScale, MaxImageScale);
        var fw = (float)(BaseImageWidthPt * s);
        // Clamp against the bubble content width for the page setup, not the raw printable
        // area, so the image never renders wider than the bubble's content cell.
        var bubbleMax = PdfTemplateRenderer.ComputeBubbleContentMaxWidth(PageSetupBuilder.Build(template));
        // ComputeBubbleContentMaxWidth works from the page setup built from this template, so
        // margins and page size limit image width.
        if (fw > bubbleMax)
        {
            fw = bubbleMax;
        }

        if (fw < 1f)
        {
            fw = 1f;
        }

        var fh = fw * (BaseImageHeightPt / BaseImageWidthPt);
        return (fw, fh);
    }

    /// <summary>
    /// Locates the reply target's preview bytes so the PDF reply banner can render an
    /// actual thumbnail. Returns null when this is not an image reply, when the target sits outside
    /// the exported window, or when no preview bytes are reachable.
    /// </summary>
    private static byte[]? ResolveReplyThumbnail(ExportRequest request, Message message)
    {
        // Needs both an attachment index parsed from ThreadOriginatorPart and a thread originator
        // guid. The is-not pattern tests and binds the index in one step.
        if (ReplyPart.AttachmentIndex(message.ThreadOriginatorPart) is not int index || string.IsNullOrEmpty(message.ThreadOriginatorGuid))
        {
            return null;
        }

        // The target must belong to the originator message, have an image MIME type and sit at the
        // parsed index. The first match in request order wins.
        var target = request.Attachments
            .Where(a => a.MessageId == message.ThreadOriginatorGuid)
            .Where(a => a.MimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ?? false)
            .FirstOrDefault(a => ReplyPart.IsAttachmentAtIndex(a.AttachmentId, index));
        if (target is null)
        {
            return null;
        }

        // In-memory bytes are used before falling back to reading the thumbnail file from disk.
        var raw = target.RawBytes;
        if (raw is { Length: > 0 })
        {
            return raw;
        }

        if (target.ThumbnailPath is { Length: > 0 } thumbPath && File.Exists(thumbPath))
        {
            return File.ReadAllBytes(thumbPath);
        }

        return null;
    }

    private static IReadOnlyList<MediaAttachmentContext> BuildMediaAttachments(
        ExportTemplate template,
        List<ExportAttachmentInfo> attachments,
        IReadOnlyDictionary<string, string> hyperlinksByPath,
        IReadOnlyDictionary<string, string> locatorsByPath)
    {
        if (attachments.Count == 0)
        {
            return Array.Empty<MediaAttachmentContext>();
        }

        // One display box per message, from template.ImageScale or 1.0 when unset. Every media
        // entry of the message gets the same width and height.
        var (maxW, maxH) = ScaledImageBounds(template, template.ImageScale ?? 1.0);

        // When at least one image of the message is renderable on this device, images that
        // are not renderable are suppressed in the per-attachment loop below.
        var hasOriginalRenderableImage = false;
        // Stops at the first image whose source and thumbnail both exist. Videos never set the
        // flag.
        foreach (var att in attachments)
        {
            if ((att.MimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ?? false)
                && IsRenderableOnDevice(att))
            {
                hasOriginalRenderableImage = true;
                break;
            }
        }

        var list = new List<MediaAttachmentContext>();
        foreach (var attachment in attachments)
        {
            var isVideo = attachment.MimeType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ?? false;
            var isImage = attachment.MimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ?? false;
            var isGif = attachment.MimeType?.Equals("image/gif", StringComparison.OrdinalIgnoreCase) ?? false;

            // Attachments that are neither image nor video produce no media entry here.
            if (!isVideo && !isImage)
            {
                continue;
            }

            // Plugin payload files are excluded from media even with an image MIME type.
            // ResolvePayloadThumbnailPath uses them as link-preview thumbnails instead.
            if (attachment.FileName?.EndsWith(".pluginPayloadAttachment", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                continue;
            }

            // The thumbnail path is kept only when thumbnails are embedded. Status is Ready only
            // if that file exists now; a null or missing path gives Pending.
            var thumb = template.EmbedImageThumbnails ? attachment.ThumbnailPath : null;
            var status = thumb is not null && File.Exists(thumb) ? ThumbnailStatus.Ready : ThumbnailStatus.Pending;

            // Renderability only suppresses image attachments (GIFs included); videos always
            // pass. An image that is not renderable is skipped when another image of the same
            // message renders on this device (hasOriginalRenderableImage above).
            var attachmentRenderableOnDevice = IsRenderableOnDevice(attachment);
            // For example, if a message has two images and only one is on disk with its thumbnail,
            // the other is skipped. If neither renders, both are kept with IsAvailable false.
            if (isImage && !attachmentRenderableOnDevice && hasOriginalRenderableImage)
            {
                continue;
            }

            string? hyperlinkTarget = null;
            // The lookup ignores case because the hyperlink map was built with OrdinalIgnoreCase.
            // An attachment without a LocalFilePath never gets a link.
            if (template.IncludeFullResAttachments && !string.IsNullOrEmpty(attachment.LocalFilePath) && hyperlinksByPath.TryGetValue(attachment.LocalFilePath, out var link))
            {
                hyperlinkTarget = link;
            }

            string? locator = null;
            // A locator is attached whether or not a hyperlink was found; only attachments with a
            // LocalFilePath can have one.
            if (!string.IsNullOrEmpty(attachment.LocalFilePath) && template.ShowAttachmentLocators && locatorsByPath.TryGetValue(attachment.LocalFilePath, out var loc))
            {
                locator = loc;
            }

            list.Add(new MediaAttachmentContext(
                ThumbnailFilePath: thumb,
                ThumbnailStatus: status,
                DisplayWidth: maxW,
                DisplayHeight: maxH,
                IsVideo: isVideo,
                IsGif: isGif,
                FilePath: attachment.LocalFilePath,
                IsAvailable: attachmentRenderableOnDevice,
                FormattedDuration: isVideo ? FormatDuration(attachment.DurationSeconds) : null,
                VideoRotation: 0.0,
                FileName: attachment.FileName,
                FileSize: attachment.FileSize,
                HyperlinkTarget: hyperlinkTarget,
                Locator: locator,
                ThumbnailSuppressed: !template.EmbedImageThumbnails));
        }

        return list.AsReadOnly();
    }

    /// <summary>
    /// Minutes are not wrapped into hours. For example, 125 gives "2:05", 3725 gives "62:05", and
    /// null or non-positive gives "0:00".
    /// </summary>
    private static string? FormatDuration(int? seconds)
    {
        if (!seconds.HasValue || seconds <= 0)
        {
            return "0:00";
        }

        return $"{seconds.Value / 60}:{(seconds.Value % 60):D2}";
    }

    /// <summary>
    /// Candidates are plugin payload files of at least 10,000 bytes, largest first. Each yields its
    /// existing thumbnail path, else its existing local path. Evaluation is lazy, so File.Exists
    /// calls stop at the first hit.
    /// </summary>
    private static string? ResolvePayloadThumbnailPath(List<ExportAttachmentInfo> messageAttachments)
    {
        return messageAttachments
            .Where(a => a.FileSize >= MinimumLinkPreviewThumbnailBytes
                && (a.FileName?.EndsWith(".pluginPayloadAttachment", StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderByDescending(a => a.FileSize)
            .Select(a =>
            {
                if (a.ThumbnailPath is { Length: > 0 } thumb && File.Exists(thumb))
                {
                    return thumb;
                }

                if (a.LocalFilePath is { Length: > 0 } mediaPath && File.Exists(mediaPath))
                {
                    return mediaPath;
                }

                return null;
            })
            .FirstOrDefault(path => path is not null);
    }

    private static IReadOnlyList<LinkPreviewContext> BuildLinkPreviews(
        ExportTemplate template,
        Message message,
        IAttributedBodyDecoder decoder,
        IReadOnlyDictionary<string, string>? linkPreviewThumbnailPaths,
        List<ExportAttachmentInfo> messageAttachments)
    {
        // A preview needs the template switch and at least a title or a site name. Otherwise the
        // message gets none.
        if (!template.IncludeLinkPreviews)
        {
            return Array.Empty<LinkPreviewContext>();
        }

        if (string.IsNullOrEmpty(message.LinkPreviewTitle) && string.IsNullOrEmpty(message.LinkPreviewSiteName))
        {
            return Array.Empty<LinkPreviewContext>();
        }

        string? localSourcePath = null;
        var status = ThumbnailStatus.Pending;
        // Thumbnail source priority: the pre-resized path registered under this message id, then
        // LinkPreviewImageUrl if it is an existing local file, then a plugin payload. Any hit sets
        // Ready; no hit leaves a null path and Pending.
        if (linkPreviewThumbnailPaths is not null && linkPreviewThumbnailPaths.TryGetValue(message.MessageId, out var localResized)
            && !string.IsNullOrEmpty(localResized) && File.Exists(localResized))
        {
            localSourcePath = localResized;
            status = ThumbnailStatus.Ready;
        }
        else
        {
            var payloadUrl = message.LinkPreviewImageUrl;
            // The "http" prefix test excludes both http and https values, so only local paths are
            // tried with File.Exists.
            if (!string.IsNullOrEmpty(payloadUrl) && !payloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) && File.Exists(payloadUrl))
            {
                localSourcePath = payloadUrl;
                status = ThumbnailStatus.Ready;
            }
            else
            {
                // Preview thumbnails are often only available from the plugin payload attachment, not a local URL.
                var payloadThumb = ResolvePayloadThumbnailPath(messageAttachments);
                if (payloadThumb is not null)
                {
                    localSourcePath = payloadThumb;
                    status = ThumbnailStatus.Ready;
                }
            }
        }

        // The preview's Url is the first http(s) link found in the message's trimmed display text.
        // IsUrlOnlyBody relies on this when it compares the two.
        var bodyForPreview = ExtractPreviewUrl(GetDisplayText(message, decoder).Trim());

        // A message yields at most one preview. Its Url can be empty when the body contains no
        // http or https token.
        return new[]
        {
            new LinkPreviewContext(
                Url: bodyForPreview,
                Title: message.LinkPreviewTitle ?? string.Empty,
                SiteName: message.LinkPreviewSiteName,
                ThumbnailFilePath: localSourcePath,
                IsLoading: false,
                ThumbnailStatus: status,
                Description: message.LinkPreviewDescription)
        };
    }

    /// <summary>
    /// The null separator array splits on any whitespace. Each token is tried in order, and the
    /// first that parses as an absolute http or https URI is returned exactly as written. Empty
    /// means no such token.
    /// </summary>
    private static string ExtractPreviewUrl(string body)
    {
        foreach (var token in body.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (Uri.TryCreate(token, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return token;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// ReactionSummary is parsed as a JSON object of key to count, and one context is made per key.
    /// OwnerSentCount is clamped to 0..count; for example, summary {"k":2} with sender summary
    /// {"k":5} gives OwnerSentCount 2 and IsFromCurrentUser true.
    /// </summary>
    private static IReadOnlyList<ReactionContext> BuildReactions(ExportTemplate template, Message message)
    {
        if (!template.IncludeReactions)
        {
            return Array.Empty<ReactionContext>();
        }

        if (!string.IsNullOrEmpty(message.ReactionSummary))
        {
            try
            {
                // Malformed JSON throws and is caught below. A JSON null or empty object gives no
                // reactions.
                var dict = JsonSerializer.Deserialize<Dictionary<string, int>>(message.ReactionSummary);
                if (dict is { Count: > 0 })
                {
                    var ownerSent = ParseOwnerSentCounts(message.ReactionSenderSummary);
                    return dict.Select(kvp => new ReactionContext(
                        kvp.Key,
                        kvp.Value,
                        DisplayLabel: null,
                        IsFromCurrentUser: ownerSent.TryGetValue(kvp.Key, out var owned) && owned > 0,
                        OwnerSentCount: ownerSent.TryGetValue(kvp.Key, out var ownedCount) ? Math.Clamp(ownedCount, 0, kvp.Value) : 0)).ToList().AsReadOnly();
                }
            }
            catch
            {
                // Reaction summary JSON malformed; fall through to no reactions.
            }
        }

        return Array.Empty<ReactionContext>();
    }

    /// <summary>
    /// A missing, blank or malformed sender summary gives an empty dictionary, so every lookup
    /// reports the key as not sent by the owner.
    /// </summary>
    private static Dictionary<string, int> ParseOwnerSentCounts(string? reactionSenderSummary)
    {
        if (string.IsNullOrWhiteSpace(reactionSenderSummary))
        {
            return new Dictionary<string, int>();
        }

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, int>>(reactionSenderSummary) ?? new Dictionary<string, int>();
        }
        catch
        {
            return new Dictionary<string, int>();
        }
    }
    /// <summary>
    /// The message-id index over all attachments is built lazily, on the first sticker-type
    /// reaction only. When several attachments share a MessageId, the last in list order wins.
    /// Returns null rather than an empty map when nothing was prepared.
    /// </summary>
    private static IReadOnlyDictionary<string, ReactionStickerRenderData?>? BuildStickerRenderData(
        IReadOnlyList<ReactionDetail> reactionDetails,
        IReadOnlyList<ExportAttachmentInfo> allAttachments)
    {
        Dictionary<string, ExportAttachmentInfo>? attachmentsByMessageId = null;
        Dictionary<string, ReactionStickerRenderData?>? stickerRenderDataByGuid = null;

        foreach (var detail in reactionDetails)
        {
            if (detail.AssociatedMessageType != StickerReactionType && detail.AssociatedMessageType != GenmojiReactionType)
            {
                continue;
            }

            if (attachmentsByMessageId is null)
            {
                attachmentsByMessageId = new Dictionary<string, ExportAttachmentInfo>(StringComparer.Ordinal);
                foreach (var candidate in allAttachments)
                {
                    if (!string.IsNullOrEmpty(candidate.MessageId))
                    {
                        attachmentsByMessageId[candidate.MessageId] = candidate;
                    }
                }
            }

            // The attachment is found by StickerAttachmentGuid or, failing that, by the reaction's
            // own Guid. The prepared data is always keyed by the reaction's Guid.
            var attachmentGuid = detail.StickerAttachmentGuid ?? detail.Guid;
            if (attachmentGuid is not null && attachmentsByMessageId.TryGetValue(attachmentGuid, out var attachment))
            {
                var data = TryPrepareStickerRenderData(attachment);
                if (data is not null)
                {
                    stickerRenderDataByGuid ??= new Dictionary<string, ReactionStickerRenderData?>(StringComparer.Ordinal);
                    stickerRenderDataByGuid[detail.Guid] = data;
                }
            }
        }

        return stickerRenderDataByGuid;
    }

    /// <summary>
    /// Prefers in-memory bytes over reading LocalFilePath, and rejects sources that are empty or
    /// over 20,971,520 bytes. The outer catch turns any failure into null, so one bad sticker does
    /// not stop the others.
    /// </summary>
    private static ReactionStickerRenderData? TryPrepareStickerRenderData(ExportAttachmentInfo attachment)
    {
        try
        {
            var sourceBytes = attachment.RawBytes;
            if (sourceBytes is null && !string.IsNullOrEmpty(attachment.LocalFilePath) && File.Exists(attachment.LocalFilePath))
            {
                sourceBytes = File.ReadAllBytes(attachment.LocalFilePath);
            }

            if (sourceBytes is not { Length: > 0 } || sourceBytes.Length > MaxStickerSourceBytes)
            {
                return null;
            }

            var decodedWidth = 0;
            var decodedHeight = 0;
            try
            {
                // Identify reads only the image header. A failure or unknown format leaves both
                // dimensions at 0, which are then passed to the thumbnail builder as given.
                var info = SixLabors.ImageSharp.Image.Identify(sourceBytes);
                if (info is not null)
                {
                    decodedWidth = info.Width;
                    decodedHeight = info.Height;
                }
            }
            catch
            {
            }

            var thumbnailData = PdfTemplateRenderer.BuildStickerThumbnailData(
                sourceBytes,
                originalWidth: decodedWidth,
                originalHeight: decodedHeight);
            // An empty raster means the thumbnail could not be produced, so no render data is
            // returned.
            if (thumbnailData.RasterBytes is not { Length: > 0 })
            {
                return null;
            }

            // File name derived from the content hash, so identical stickers share one temp file.
            var stickerTempDir = EnvironmentalTruth.TempRootFor("sticker");
            // CreateDirectory does nothing if the directory already exists, so repeated calls are
            // harmless.
            Directory.CreateDirectory(stickerTempDir);
            // The name uses the first 16 characters of the hex hash. An existing file with that
            // name is reused and not rewritten.
            var renderPath = Path.Combine(stickerTempDir, "sh_sticker_" + thumbnailData.Sha256Hex[..16] + ".jpg");
            if (!File.Exists(renderPath))
            {
                File.WriteAllBytes(renderPath, thumbnailData.RasterBytes);
            }

            return new ReactionStickerRenderData(
                ThumbnailFilePath: renderPath,
                Sha256Hex: thumbnailData.Sha256Hex,
                ThumbnailWidth: thumbnailData.ThumbnailWidth,
                ThumbnailHeight: 24f,
                OriginalWidth: decodedWidth,
                OriginalHeight: decodedHeight,
                FileName: attachment.FileName ?? string.Empty);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True only when a preview exists and the trimmed body equals its Url, ignoring case. A body
    /// that is just the link gives true; the same link followed by words gives false.
    /// </summary>
    private static bool IsUrlOnlyBody(Message message, IReadOnlyList<LinkPreviewContext> previews, IAttributedBodyDecoder decoder)
    {
        if (previews.Count == 0)
        {
            return false;
        }

        var text = GetDisplayText(message, decoder).Trim();
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        return previews.Any(lp => !string.IsNullOrEmpty(lp.Url) && string.Equals(text, lp.Url.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private static string GetDisplayText(Message message, IAttributedBodyDecoder decoder)
    {
        if (!string.IsNullOrWhiteSpace(message.Content))
        {
            var strippedContent = message.Content.Replace("\uFFFC", string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(strippedContent))
            {
                return strippedContent;
            }
        }

        if (message.AttributedBody?.Length > 0)
        {
            // The decoder runs on every call, and BuildAll reaches this method up to three times
            // per message.
            var decodedText = decoder.Decode(message.AttributedBody).Text;
            if (!string.IsNullOrWhiteSpace(decodedText))
            {
                var decodedBody = decodedText.Replace("\uFFFC", string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(decodedBody))
                {
                    return decodedBody;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// The owner's own unsent message reads "You unsent a message". Other senders fall back from
    /// contact display name to the message's sender name, then "Someone".
    /// </summary>
    private static string BuildUnsentText(Message message, ExportContactInfo? contact)
    {
        var sender = message.IsSent ? "You" : (contact?.DisplayName ?? message.SenderName ?? "Someone");
        return $"{sender} unsent a message";
    }

    /// <summary>
    /// Splits on spaces only and joins the first letters of the first and last parts. For example,
    /// "Ann Lee Park" gives "AP", "Cher" gives "C", and a blank name gives "?". Upper-casing uses
    /// the current culture.
    /// </summary>
    private static string GetInitials(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return "?";
        }

        var parts = displayName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return parts[0][0].ToString().ToUpper();
        }

        return $"{parts[0][0]}{parts[^1][0]}".ToUpper();
    }

    /// <summary>
    /// The pattern gives the abbreviated month, day, four-digit year and 12-hour time. Month names
    /// and AM/PM follow the current culture.
    /// </summary>
    private static string FormatTimestamp(ExportTemplate template, DateTime date)
    {
        if (!template.ShowTimestamps)
        {
            return string.Empty;
        }

        return date.ToString("MMM d, yyyy h:mm tt");
    }

    /// <summary>
    /// A null id returns null without a lookup. An unknown id leaves found at its default, null.
    /// </summary>
    private static ExportContactInfo? GetContact(IReadOnlyDictionary<string, ExportContactInfo> contactsById, string? contactId)
    {
        if (contactId is null)
        {
            return null;
        }

        contactsById.TryGetValue(contactId, out var found);
        return found;
    }
}
