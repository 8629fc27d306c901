/*
 * Declares asynchronous lookups that list attachments for one message or for a whole chat on a
 * device identified by its UDID.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using WeltaVio.Core.IPC.Messages.Requests;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace WeltaVio.Service.Services;

public interface IAttachmentFileResolver
{
    /// <summary>
    /// Both the window start and the cancellation token are optional; the window start defaults to
    /// null.
    /// </summary>
    Task<List<AttachmentInfo>> GetAttachmentsForMessageAsync(string udid, string messageId, DateTime? windowStart = null, CancellationToken cancellationToken = default);

    Task<List<AttachmentInfo>> GetAttachmentsForChatAsync(string udid, string chatId, DateTime? windowStart = null, CancellationToken cancellationToken = default);
}
