using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Thumbnails;

namespace WeltaVio.Service.Endpoints;

internal static class ContactPhotoEndpoint
{
    /// <summary>
    /// Edge length of the square avatar thumbnail, in pixels.
    /// </summary>
    internal const int AvatarPhotoSizePx = 200;

    /// <summary>
    /// Browser cache TTL for avatar bytes.
    /// </summary>
    internal const int AvatarCacheMaxAgeSeconds = 7 * 24 * 3600;

    /// <summary>
    /// Browser TTL for a 404 avatar response. Shorter than <see cref="AvatarCacheMaxAgeSeconds"/>
    /// so a newly available photo appears within an hour.
    /// </summary>
    internal const int AvatarMissCacheMaxAgeSeconds = 3600;

    /// <summary>
    /// Serves `/contacts/{chatId}/photo` — resolves the chat to its contact, materializes a
    /// 200 px JPEG thumbnail via <see cref="IThumbnailService"/>, and streams it through
    /// <see cref="MediaStreamingEndpoints.ServeFile"/> with a long browser cache TTL and an ETag.
    /// A chat with no contact photo 404s.
    /// </summary>
    internal static async Task<IResult> GetContactPhotoBytes(
        string chatId,
        [FromServices] IChatContactRepository chatContactRepository,
        [FromServices] IThumbnailService thumbnailService,
        [FromServices] IDeviceContextAccessor deviceContext,
        HttpContext ctx,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(chatId))
        {
            return MediaStreamingEndpoints.ValidationError("chatId is required");
        }

        // Every lookup is scoped to the current device, so the same chatId on another device
        // resolves on its own.
        var current = deviceContext.Current;
        var deviceUdid = current.Device.Udid;

        var contactId = await chatContactRepository.GetPhotoContactIdForChatAsync(deviceUdid, chatId, cancellationToken);
        if (string.IsNullOrEmpty(contactId))
        {
            return MediaStreamingEndpoints.NotFound($"Chat '{chatId}' has no contact photo");
        }

        var request = new ThumbnailRequest(
            deviceUdid,
            new ThumbnailKey.AvatarPhoto(contactId),
            ThumbnailFormat.Jpeg,
            new ThumbnailSize(AvatarPhotoSizePx, AvatarPhotoSizePx));

        var result = await thumbnailService.GetAsync(request, cancellationToken);
        // A missing path is treated the same as a non-Ready status, so ServeFile is never given an
        // empty path.
        if (result.Status != ThumbnailStatus.Ready || string.IsNullOrEmpty(result.FilePath))
        {
            // Unlike the sender endpoint, this 404 sets no cache header, so the browser falls back
            // to its default handling.
            return MediaStreamingEndpoints.NotFound(result.ErrorReason ?? $"Contact photo for chat '{chatId}' could not be generated");
        }

        ApplyAvatarCacheHeaders(ctx, result.FilePath);
        return MediaStreamingEndpoints.ServeFile(ctx, result.FilePath, "image/jpeg", null);
    }

    /// <summary>
    /// Serves `/contacts/{contactId}/photo` — the per-sender avatar, keyed on the contact rather
    /// than the chat so each participant of a group chat gets a distinct avatar. Uses the same
    /// 200 px JPEG thumbnail as the chat-keyed endpoint above. A miss returns 404 with a
    /// short browser cache TTL.
    /// </summary>
    internal static async Task<IResult> GetSenderPhotoBytes(
        string contactId,
        [FromServices] IThumbnailService thumbnailService,
        [FromServices] IDeviceContextAccessor deviceContext,
        HttpContext ctx,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(contactId))
        {
            return MediaStreamingEndpoints.ValidationError("contactId is required");
        }

        var current = deviceContext.Current;
        var request = new ThumbnailRequest(
            current.Device.Udid,
            new ThumbnailKey.AvatarPhoto(contactId),
            ThumbnailFormat.Jpeg,
            new ThumbnailSize(AvatarPhotoSizePx, AvatarPhotoSizePx));

        var result = await thumbnailService.GetAsync(request, cancellationToken);
        // A miss gets the one-hour TTL so the browser does not retry every render.
        if (result.Status != ThumbnailStatus.Ready || string.IsNullOrEmpty(result.FilePath))
        {
            // Set before returning so the header goes out with the 404 body.
            ApplyAvatarMissCacheHeaders(ctx);
            return MediaStreamingEndpoints.NotFound(result.ErrorReason ?? $"Sender photo for contact '{contactId}' could not be generated");
        }

        ApplyAvatarCacheHeaders(ctx, result.FilePath);
        return MediaStreamingEndpoints.ServeFile(ctx, result.FilePath, "image/jpeg", null);
    }

    /// <summary>
    /// Marks an avatar 404 as cacheable for <see cref="AvatarMissCacheMaxAgeSeconds"/>.
    /// </summary>
    private static void ApplyAvatarMissCacheHeaders(HttpContext ctx)
    {
        ctx.Response.Headers.CacheControl = $"private, max-age={AvatarMissCacheMaxAgeSeconds}";
    }

    /// <summary>
    /// IPC handler that resolves a chat to its contact's 200 px avatar thumbnail and returns
    /// its on-disk path (or a null FilePath when the chat has no resolvable contact photo, so
    /// the caller can 404 cleanly).
    /// </summary>
    public static Task<IResult> GetContactPhotoPath(
        GetContactPhotoThumbnailRequest request,
        IChatContactRepository chatContactRepository,
        IThumbnailService thumbnailService,
        IDeviceContextAccessor deviceContext,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // Validation is worked out before RunAsync, so the body only runs when ChatId is present.
        var validation = string.IsNullOrWhiteSpace(request.ChatId)
            ? HandlerHelpers.ValidationError("ChatId is required")
            : null;

        return HandlerInvoker.RunAsync(logger, nameof(GetContactPhotoPath), validation, async () =>
        {
            var current = deviceContext.Current;
            var deviceUdid = current.Device.Udid;

            var contactId = await chatContactRepository
                .GetPhotoContactIdForChatAsync(deviceUdid, request.ChatId, cancellationToken)
                .ConfigureAwait(false);

            if (string.IsNullOrEmpty(contactId))
            {
                // No resolvable contact for this chat. Surface a Success-with-null-path response
                // so the caller can 404 without treating the miss as an IPC failure.
                return new GetContactPhotoThumbnailResponse
                {
                    Success = true,
                    FilePath = null,
                    Status = ThumbnailStatus.Unavailable.ToString()
                };
            }

            var thumbRequest = new ThumbnailRequest(
                deviceUdid,
                new ThumbnailKey.AvatarPhoto(contactId),
                ThumbnailFormat.Jpeg,
                new ThumbnailSize(AvatarPhotoSizePx, AvatarPhotoSizePx));

            var result = await thumbnailService.GetAsync(thumbRequest, cancellationToken).ConfigureAwait(false);
            // Any status other than Ready, including a pending build, gives a null FilePath with
            // Success still true; the caller goes by Status.
            return new GetContactPhotoThumbnailResponse
            {
                Success = true,
                FilePath = result.Status == ThumbnailStatus.Ready ? result.FilePath : null,
                Status = result.Status.ToString()
            };
        }, cancellationToken);
    }

    private static void ApplyAvatarCacheHeaders(HttpContext ctx, string filePath)
    {
        // The file can vanish between generation and this check; if so, no cache headers are sent
        // but ServeFile is still called.
        var info = new FileInfo(filePath);
        if (!info.Exists)
        {
            return;
        }

        // 7 * 24 * 3600 = 604800 seconds; "private" keeps shared caches from storing avatars meant
        // for one user.
        ctx.Response.Headers.CacheControl = $"private, max-age={AvatarCacheMaxAgeSeconds}";
        // The ETag is derived from the file's last write time and length.
        ctx.Response.Headers.ETag = $"\"{info.LastWriteTimeUtc.Ticks:x}-{info.Length:x}\"";
    }
}
