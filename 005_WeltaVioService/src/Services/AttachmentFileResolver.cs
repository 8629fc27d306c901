using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;

namespace WeltaVio.Service.Services;

/// <summary>
/// The attachment roster of a message or chat, read through the message query repository (live rows only,
/// ordered as stored, restricted to the entitlement window by the owning message's date), with each file
/// checked on disk: a missing file is reported unavailable with size 0.
/// </summary>
public sealed class AttachmentFileResolver(IMessageQueryRepository repository) : IAttachmentFileResolver
{
    public async Task<List<AttachmentInfo>> GetAttachmentsForMessageAsync(string udid, string messageId, DateTime? windowStart = null, CancellationToken cancellationToken = default)
        => Map(await repository.GetAttachmentsForMessageAsync(
            new GetAttachmentsRequest { MessageId = messageId, WindowStart = windowStart }, cancellationToken).ConfigureAwait(false));

    public async Task<List<AttachmentInfo>> GetAttachmentsForChatAsync(string udid, string chatId, DateTime? windowStart = null, CancellationToken cancellationToken = default)
        => Map(await repository.GetAttachmentsForChatAsync(
            new GetAttachmentsForChatRequest { ChatId = chatId, WindowStart = windowStart }, cancellationToken).ConfigureAwait(false));

    private static List<AttachmentInfo> Map(List<Attachment> attachments) => attachments.Select(a =>
    {
        var file = string.IsNullOrWhiteSpace(a.FilePath) ? null : new FileInfo(a.FilePath);
        var available = file is { Exists: true };
        return new AttachmentInfo
        {
            AttachmentId = a.AttachmentId,
            MessageId = a.MessageId,
            FilePath = a.FilePath,
            MimeType = a.MimeType,
            FileName = a.FileName,
            IsAvailable = available,
            FileSize = available ? file!.Length : 0,
            Width = a.Width,
            Height = a.Height,
            RotatedWidth = a.RotatedWidth,
            RotatedHeight = a.RotatedHeight,
            Rotation = a.Rotation,
            IsLivePhoto = a.IsLivePhoto,
            IsLivePhotoAuto = a.IsLivePhotoAuto,
            HasVitality = a.HasVitality,
            LivePhotoVariation = (int)a.LivePhotoVariation,
        };
    }).ToList();
}
