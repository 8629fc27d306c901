using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Services;

/// <summary>
/// The attachments of a message or a chat as the client and the export see them: the stored rows
/// (message query repository, bound to the scope's device) with whether the linked file is on disk.
/// </summary>
public sealed class AttachmentFileResolver(IMessageQueryRepository repository, ILogger<AttachmentFileResolver> logger) : IAttachmentFileResolver
{
    public async Task<List<AttachmentInfo>> GetAttachmentsForMessageAsync(string udid, string messageId, DateTime? windowStart = null,
        CancellationToken cancellationToken = default)
    {
        var rows = await repository.GetAttachmentsForMessageAsync(
            new GetAttachmentsRequest { MessageId = messageId, WindowStart = windowStart }, cancellationToken);
        return Map(rows);
    }

    public async Task<List<AttachmentInfo>> GetAttachmentsForChatAsync(string udid, string chatId, DateTime? windowStart = null,
        CancellationToken cancellationToken = default)
    {
        var rows = await repository.GetAttachmentsForChatAsync(
            new GetAttachmentsForChatRequest { ChatId = chatId, WindowStart = windowStart }, cancellationToken);
        var attachments = Map(rows);
        logger.LogDebug("Resolved {Count} attachments for chat {ChatId} ({Missing} missing on disk)",
            attachments.Count, chatId, attachments.Count(a => !a.IsAvailable));
        return attachments;
    }

    private static List<AttachmentInfo> Map(IEnumerable<Attachment> rows) => rows.Select(a => new AttachmentInfo
    {
        AttachmentId = a.AttachmentId,
        MessageId = a.MessageId,
        FilePath = a.FilePath,
        MimeType = a.MimeType,
        FileName = a.FileName,
        IsAvailable = !string.IsNullOrEmpty(a.FilePath) && File.Exists(a.FilePath),
        FileSize = a.FileSize,
        Width = a.Width,
        Height = a.Height,
        RotatedWidth = a.RotatedWidth,
        RotatedHeight = a.RotatedHeight,
        Rotation = a.Rotation,
        IsLivePhoto = a.IsLivePhoto,
        IsLivePhotoAuto = a.IsLivePhotoAuto,
        HasVitality = a.HasVitality,
        LivePhotoVariation = (int)a.LivePhotoVariation,
    }).ToList();
}
