using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Dtos;
using WeltaVio.Core.Models.Export;
using WeltaVio.Core.Models.Redaction;
using WeltaVio.Service.Entitlements;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Services;
using WeltaVio.Service.Thumbnails;

namespace WeltaVio.Service.Export;

/// <summary>
/// Assembles a complete <see cref="ExportRequest"/> (template + conversation contents + rendering contexts)
/// from a chat ID, reusing the same export-data repository queries that
/// <see cref="WeltaVio.Service.Handlers.Messages.ExportConversationHandler"/> relies on.
/// Used by both the IPC export command path (template + filter dates pulled from request columns)
/// and the test-render path (template pulled from the View entity by the caller).
/// </summary>
public sealed class ExportRequestHydrator
{
    /// <summary>
    /// Upper bound on messages loaded for one export. A messageLimit above this is cut down to it,
    /// so a limit of 5000 fetches 3000.
    /// </summary>
    private const int ExportPageSize = 3000;
    public const int PreviewPageSize = 500;
    /// <summary>
    /// Most thumbnail lookups that may be running at once during one export.
    /// </summary>
    private const int ThumbnailResolutionConcurrency = 8;

    /// <summary>
    /// Every exported media preview asks for this one fixed size from the thumbnail service.
    /// </summary>
    private static readonly ThumbnailSize MediaThumbnailSize = new ThumbnailSize(600, 600, false, null);

    private readonly IChatRepository _chatRepository;
    private readonly IMessageRepository _messageRepository;
    private readonly IAttachmentFileResolver _attachmentResolver;
    private readonly IRedactionResolutionService _redactionResolution;
    private readonly IThumbnailService _thumbnailService;
    private readonly IContactRepository _contactRepository;
    private readonly IMessageQueryRepository _messageQueryRepository;

    public ExportRequestHydrator(
        IChatRepository chatRepository,
        IMessageRepository messageRepository,
        IAttachmentFileResolver attachmentResolver,
        IRedactionResolutionService redactionResolution,
        IThumbnailService thumbnailService,
        IContactRepository contactRepository,
        IMessageQueryRepository messageQueryRepository)
    {
        _chatRepository = chatRepository ?? throw new ArgumentNullException(nameof(chatRepository));
        _messageRepository = messageRepository ?? throw new ArgumentNullException(nameof(messageRepository));
        _attachmentResolver = attachmentResolver ?? throw new ArgumentNullException(nameof(attachmentResolver));
        _redactionResolution = redactionResolution ?? throw new ArgumentNullException(nameof(redactionResolution));
        _thumbnailService = thumbnailService ?? throw new ArgumentNullException(nameof(thumbnailService));
        _contactRepository = contactRepository ?? throw new ArgumentNullException(nameof(contactRepository));
        _messageQueryRepository = messageQueryRepository ?? throw new ArgumentNullException(nameof(messageQueryRepository));
    }

    /// <summary>
    /// Fully hydrated <see cref="ExportRequest"/>: template/view context plus the loaded conversation —
    /// the IPC export-command path and the test-render path consume this. Built on
    /// <see cref="HydrateConversationAsync"/>; the consumer pulls the template/filters/output
    /// columns from the persisted <see cref="WeltaVio.Core.Models.Export.ExportJob"/>.
    /// </summary>
    public async Task<ExportRequest> HydrateAsync(
        string deviceUdid,
        string chatId,
        ExportTemplate template,
        string viewId,
        DateTime? filterFrom,
        DateTime? filterTo,
        string outputPath,
        string exportId,
        ExportRenderGates gates,
        bool packageInArchive,
        CancellationToken cancellationToken,
        int? messageLimit = null,
        DateTime? entitlementCutoff = null)
    {
        // Defense in depth: clamp the requested range to the caller's entitlement cutoff so a stale or
        // foreign caller (a client that never re-fetches /entitlement) can never walk windows the tier
        // withholds. Clamp BEFORE hydration — the cutoff is exactly the preview path's filterTo, so the
        // clamped range is identical to the preview's (record-set parity holds by construction).
        var windowFrom = MessageWindowPolicy.ClampToCutoff(filterFrom, entitlementCutoff);

        // Gets the clamped windowFrom, not the raw filterFrom. The FilterFrom written onto the
        // request below is that same clamped value.
        var conversation = await HydrateConversationAsync(
            deviceUdid,
            chatId,
            template,
            viewId,
            windowFrom,
            filterTo,
            cancellationToken,
            messageLimit).ConfigureAwait(false);

        // Honest-UX counter: how many messages strictly older than the cutoff exist right now (the
        // clamped window excludes them) — 0 when the export reaches (or post-dates) the cutoff.
        var withheldMessageCount = 0;
        // The tally runs only when the requested start does not already begin after the cutoff. A
        // filterFrom later than the cutoff means the user asked for nothing older, so nothing is
        // withheld and the count stays 0. A null filterFrom or one at or before the cutoff means
        // older messages may exist that the clamp hid.
        if (entitlementCutoff is { } cutoff &&
            (filterFrom is null || filterFrom.Value <= cutoff))
        {
            var tally = await _messageRepository
                .CountOlderMessagesAsync(chatId, cutoff, cancellationToken)
                .ConfigureAwait(false);
            // This counts older messages in the chat as they stand now, without the template's
            // deleted or unsent filters. So it may not match exactly what an unclamped export
            // would have shown.
            withheldMessageCount = tally.Count;
        }

        var request = new ExportRequest
        {
            Chat = conversation.Chat,
            Messages = conversation.Messages,
            Attachments = conversation.Attachments,
            ContactsById = conversation.ContactsById,
            EffectiveRedactions = conversation.EffectiveRedactions,
            Template = template,
            ViewId = viewId,
            ExportId = exportId,
            FilterFrom = windowFrom,
            FilterTo = filterTo,
            // Server-derived only (UI honesty) — set solely when something is actually withheld, never echoed.
            EntitlementCutoff = withheldMessageCount > 0 ? entitlementCutoff : null,
            WithheldMessageCount = withheldMessageCount,
            OutputPath = outputPath,
            RenderGates = gates,
            PackageInArchive = packageInArchive,
        };
        return request;
    }

    /// <summary>
    /// The conversation projection shared with the single-conversation HTML viewer: the visible window
    /// (chronological, with reactions and attachments), chat metadata, sender contacts,
    /// and redaction resolution.
    /// </summary>
    public Task<SingleConversationExport> HydrateConversationAsync(
        string deviceUdid,
        string chatId,
        ExportTemplate template,
        string viewId,
        DateTime? filterFrom,
        DateTime? filterTo,
        CancellationToken cancellationToken,
        int? messageLimit = null)
    {
        return BuildConversationAsync(
            deviceUdid,
            chatId,
            template,
            viewId,
            filterFrom,
            filterTo,
            cancellationToken,
            messageLimit);
    }

    private async Task<SingleConversationExport> BuildConversationAsync(
        string deviceUdid,
        string chatId,
        ExportTemplate template,
        string viewId,
        DateTime? filterFrom,
        DateTime? filterTo,
        CancellationToken cancellationToken,
        int? messageLimit)
    {
        // An unknown chat for this device is an error, not an empty export.
        var chatEntity = await _chatRepository.GetByIdAsync(deviceUdid, chatId).ConfigureAwait(false)
                         ?? throw new InvalidOperationException($"Chat '{chatId}' not found for device '{deviceUdid}'.");

        var chat = new Chat
        {
            ChatId = chatEntity.ChatId,
            DisplayName = chatEntity.DisplayName,
            IsGroup = chatEntity.IsGroup
        };

        // Fetch up to messageLimit (capped at the page size) when one is given, otherwise a full page.
        // The repository returns newest-first; reverse into chronological order for the on-disk document.
        var fetchCount = messageLimit.HasValue && messageLimit.Value > 0
            ? Math.Min(messageLimit.Value, ExportPageSize)
            : ExportPageSize;
        var messages = await _messageRepository.GetMessagesByConversationAsync(
            chatId: chatId,
            beforeDate: null,
            pageSize: fetchCount,
            filterFrom: filterFrom,
            filterTo: filterTo,
            includeDeleted: template.IncludeDeletedMessages,
            includeUnsent: template.IncludeUnsentMessages).ConfigureAwait(false);
        // Turns the newest-first page into oldest-first order in place. The reaction, attachment,
        // contact and redaction steps below all read this same list, so it must be reversed first.
        // Because the repository returns the newest page, a chat longer than fetchCount keeps its
        // most recent messages and drops the oldest ones.
        messages.Reverse();

        await AttachReactionPillsAsync(messages, cancellationToken).ConfigureAwait(false);

        // Viewport case (messageLimit set): export is exactly "what's on screen" — attach only the
        // media rows the windowed messages actually carry. Whole-conversation case unchanged.
        var attachments = await BuildAttachmentsAsync(
            deviceUdid,
            chatId,
            messages,
            windowed: messageLimit.HasValue && messageLimit.Value > 0,
            cancellationToken).ConfigureAwait(false);

        var contactsById = await BuildContactsMapAsync(messages, cancellationToken).ConfigureAwait(false);

        var effectiveRedactions = await ResolveRedactionsAsync(viewId, messages, cancellationToken).ConfigureAwait(false);

        return new SingleConversationExport
        {
            Chat = chat,
            Messages = messages,
            Attachments = attachments,
            ContactsById = contactsById,
            EffectiveRedactions = effectiveRedactions,
            ViewId = viewId,
            FilterFrom = filterFrom,
            FilterTo = filterTo
        };
    }

    private async Task AttachReactionPillsAsync(
        IReadOnlyList<Message> messages,
        CancellationToken cancellationToken)
    {
        // Only messages that carry a reaction summary are sent to the pill query. When none do,
        // the query is skipped entirely.
        var pillSource = messages
            .Where(m => !string.IsNullOrEmpty(m.ReactionSummary))
            .Select(m => new Service.Models.MessageData
            {
                MessageId = m.MessageId,
                ChatId = m.ChatId,
                ReactionSummary = m.ReactionSummary
            })
            .ToList();

        if (pillSource.Count == 0)
        {
            return;
        }

        var pillsByMessageId = await _messageQueryRepository
            .GetReactionPillsForMessagesAsync(pillSource, cancellationToken)
            .ConfigureAwait(false);

        foreach (var message in messages)
        {
            // Messages with no entry in the result keep whatever ReactionPills they already had.
            if (pillsByMessageId.TryGetValue(message.MessageId, out var pills))
            {
                message.ReactionPills = pills;
            }
        }
    }

    /// <summary>
    /// <paramref name="windowed"/> (a viewport export) fetches only the attachments of the window's own
    /// messages through the per-message query; otherwise the whole chat's attachments pass through.
    /// Thumbnails are resolved only for attachments belonging to the windowed messages.
    /// </summary>
    private async Task<IReadOnlyList<ExportAttachmentInfo>> BuildAttachmentsAsync(
        string deviceUdid,
        string chatId,
        IReadOnlyList<Message> messages,
        bool windowed,
        CancellationToken cancellationToken)
    {
        var rawAttachments = windowed
            ? await GetAttachmentsForMessagesAsync(deviceUdid, messages, cancellationToken).ConfigureAwait(false)
            : await _attachmentResolver.GetAttachmentsForChatAsync(deviceUdid, chatId, cancellationToken: cancellationToken).ConfigureAwait(false);

        var windowedMessageIds = messages.Select(m => m.MessageId).ToHashSet(StringComparer.Ordinal);
        // Thumbnails are resolved only for attachments whose message is in the loaded window. In
        // the whole-chat case, attachments of messages outside the window still appear in the list
        // but have a null ThumbnailPath. Attachments with no MessageId never get a thumbnail.
        var thumbnailExportPathByAttachmentId = await ResolveThumbnailPathsAsync(
            deviceUdid,
            rawAttachments.Where(a => a.MessageId is not null && windowedMessageIds.Contains(a.MessageId)).ToList(),
            cancellationToken).ConfigureAwait(false);

        var attachments = new List<ExportAttachmentInfo>(rawAttachments.Count);
        foreach (var a in rawAttachments)
        {
            attachments.Add(new ExportAttachmentInfo
            {
                AttachmentId = a.AttachmentId,
                MessageId = a.MessageId ?? string.Empty,
                FileName = a.FileName,
                MimeType = a.MimeType,
                FileSize = a.FileSize,
                LocalFilePath = a.FilePath,
                ThumbnailPath = thumbnailExportPathByAttachmentId.GetValueOrDefault(a.AttachmentId)
            });
        }

        return attachments;
    }

    /// <summary>
    /// Runs the same per-message roster query the message-preview path uses
    /// (<c>IAttachmentFileResolver.GetAttachmentsForMessageAsync</c>), once per message carrying media
    /// (<c>AttachmentCount &gt; 0</c>), and concatenates the results.
    /// Bounded by the viewport cap (<see cref="ExportPageSize"/>).
    /// </summary>
    private async Task<List<AttachmentInfo>> GetAttachmentsForMessagesAsync(
        string deviceUdid,
        IReadOnlyList<Message> messages,
        CancellationToken cancellationToken)
    {
        // Queries only messages with a positive AttachmentCount, one call per message and in
        // order. That is at most ExportPageSize sequential calls.
        var attachmentBearingMessages = messages.Where(m => m.AttachmentCount > 0).ToList();
        if (attachmentBearingMessages.Count == 0)
            return [];

        var attachments = new List<AttachmentInfo>();
        foreach (var message in attachmentBearingMessages)
        {
            // Checked between calls so cancelling stops a long sequence of per-message queries.
            cancellationToken.ThrowIfCancellationRequested();
            attachments.AddRange(
                await _attachmentResolver.GetAttachmentsForMessageAsync(deviceUdid, message.MessageId, cancellationToken: cancellationToken)
                    .ConfigureAwait(false));
        }

        return attachments;
    }

    private async Task<Dictionary<string, string>> ResolveThumbnailPathsAsync(
        string deviceUdid,
        IReadOnlyList<AttachmentInfo> attachments,
        CancellationToken cancellationToken)
    {
        // Only image/ and video/ MIME types get thumbnails, matched without regard to case. Other
        // types and a null type are skipped.
        var mediaAttachments = attachments.Where(a => IsImage(a.MimeType) || IsVideo(a.MimeType)).ToList();
        if (mediaAttachments.Count == 0)
            return new Dictionary<string, string>(StringComparer.Ordinal);

        var resolved = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        await Parallel.ForEachAsync(
            mediaAttachments,
            new ParallelOptions
            {
                MaxDegreeOfParallelism = ThumbnailResolutionConcurrency,
                CancellationToken = cancellationToken
            },
            async (attachment, ct) =>
            {
                // Videos need a video key so a frame is taken from them. Images use the attachment
                // key.
                ThumbnailKey key = IsVideo(attachment.MimeType)
                    ? new ThumbnailKey.Video(attachment.AttachmentId)
                    : new ThumbnailKey.Attachment(attachment.AttachmentId);

                var thumbnailResult = await _thumbnailService.GetAsync(
                        new ThumbnailRequest(deviceUdid, key, ThumbnailFormat.Jpeg, MediaThumbnailSize),
                        ct)
                    .ConfigureAwait(false);

                // A failed or empty thumbnail result leaves the attachment out of the map, and its
                // ThumbnailPath ends up null. It does not fail the export.
                if (thumbnailResult.Status == ThumbnailStatus.Ok && !string.IsNullOrEmpty(thumbnailResult.FilePath))
                {
                    // The workers run in parallel, so they write into a concurrent map. It is
                    // copied into a plain ordinal dictionary once all of them have finished.
                    resolved[attachment.AttachmentId] = thumbnailResult.FilePath;
                }
            }).ConfigureAwait(false);

        return new Dictionary<string, string>(resolved, StringComparer.Ordinal);
    }

    private static bool IsImage(string? mimeType) =>
        mimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true;

    private static bool IsVideo(string? mimeType) =>
        mimeType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true;

    private async Task<IReadOnlyDictionary<string, ExportContactInfo>> BuildContactsMapAsync(
        IReadOnlyList<Message> messages,
        CancellationToken cancellationToken)
    {
        var map = new Dictionary<string, ExportContactInfo>(StringComparer.Ordinal);
        foreach (var message in messages)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var contactId = message.SenderContactId;
            // Looks up each sender only once, the first time one of their messages appears.
            // Messages without a sender contact id are skipped.
            if (string.IsNullOrEmpty(contactId) || map.ContainsKey(contactId))
            {
                continue;
            }

            var contact = await _contactRepository.GetByIdAsync(contactId).ConfigureAwait(false);
            // The message's SenderName wins over the stored contact for both DisplayName and
            // Identifier. The Identifier falls back to the contact's identifier and then to the
            // raw id, so it is never null.
            map[contactId] = new ExportContactInfo
            {
                ContactId = contactId,
                DisplayName = message.SenderName ?? contact?.DisplayName,
                Identifier = message.SenderName ?? contact?.Identifier ?? contactId,
                PhotoData = contact?.PhotoData
            };
        }

        return map;
    }

    private async Task<IReadOnlyDictionary<string, EffectiveRedactionSet>?> ResolveRedactionsAsync(
        string viewId,
        IReadOnlyList<Message> messages,
        CancellationToken cancellationToken)
    {
        // With no view there are no redactions to resolve, and the result is null rather than an
        // empty map.
        if (string.IsNullOrEmpty(viewId))
        {
            return null;
        }

        var messageIds = messages.Select(m => m.MessageId).ToList();
        return await _redactionResolution
            .ResolveEffectiveRedactionsAsync(viewId, messageIds, cancellationToken)
            .ConfigureAwait(false);
    }
}
