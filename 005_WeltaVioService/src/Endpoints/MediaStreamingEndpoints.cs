using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;
using WeltaVio.Service.Thumbnails;

namespace WeltaVio.Service.Endpoints;

/// <summary>
/// Range-enabled HTTP file serving for media attachments, thumbnails and
/// contact photos. Endpoints return the file via <c>Results.File(...)</c>
/// with range processing enabled, so byte ranges, ETag and
/// If-Modified-Since handling come from the framework.
/// </summary>
public static class MediaStreamingEndpoints
{
    private const string NoSniffHeader = "X-Content-Type-Options";
    private const string NoSniffValue = "nosniff";

    /// <summary>
    /// Raster height cap applied to the file body when the web-app client
    /// fetches an HEIC attachment. The web app only needs a browser-decodable
    /// rendering, so the file endpoint reuses the thumbnail subsystem's WIC
    /// rasteriser at a higher cap.
    /// </summary>
    internal const int WebAppHeicTargetHeightPx = 2048;

    public static WebApplication MapMediaStreamingEndpoints(this WebApplication app)
    {
        // The device-context filter switches the per-request IDeviceContext to
        // the device the caller targeted; the client-type filter identifies the
        // calling client so the attachment handler can pick its serving path.
        app.MapGet(
            "/api/media/attachment/{attachmentId}",
            GetAttachmentBytes)
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .AddEndpointFilter<ClientTypeContextEndpointFilter>()
            .RequireAuthorization()
            .WithName("GetMediaAttachmentBytes");

        app.MapGet(
            "/api/media/thumbnail/{attachmentId}",
            GetThumbnailBytes)
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .AddEndpointFilter<ClientTypeContextEndpointFilter>()
            .RequireAuthorization()
            .WithName("GetMediaThumbnailBytes");

        app.MapGet(
            "/api/media/contact-photo/{chatId}",
            ContactPhotoEndpoint.GetContactPhotoBytes)
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .AddEndpointFilter<ClientTypeContextEndpointFilter>()
            .RequireAuthorization()
            .WithName("GetMediaContactPhotoBytes");

        app.MapGet(
            "/api/media/sender-photo/{contactId}",
            ContactPhotoEndpoint.GetSenderPhotoBytes)
            .AddEndpointFilter<DeviceContextEndpointFilter>()
            .AddEndpointFilter<ClientTypeContextEndpointFilter>()
            .RequireAuthorization()
            .WithName("GetMediaSenderPhotoBytes");

        return app;
    }

    internal static async Task<IResult> GetAttachmentBytes(
        string attachmentId,
        IAttachmentRepository attachmentRepository,
        IDeviceContextAccessor deviceContext,
        IClientTypeContextAccessor clientType,
        HttpContext ctx,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(attachmentId))
        {
            return ValidationError("attachmentId is required");
        }

        var deviceUdid = deviceContext.Current.Device.Udid;
        var attachment = await attachmentRepository.GetByAttachmentIdAsync(
            deviceUdid,
            attachmentId,
            cancellationToken);
        if (attachment is null)
        {
            return NotFound($"Attachment '{attachmentId}' not found");
        }

        var canonicalWebApp = clientType.Current?.IsWebAppClient ?? false;
        if (!canonicalWebApp)
        {
            // Other clients get the file as stored: HEIC and other subtypes are
            // served raw and decoded client-side.
            return ServeFile(ctx, attachment.FilePath, attachment.MimeType, attachment.FileName);
        }

        return await ServeForWebAppAsync(ctx, attachment, cancellationToken);
    }

    /// <summary>
    /// Serves an attachment for the web-app client. An HEIC file body is
    /// rasterised to a browser-decodable JPEG; every other subtype is served
    /// raw with the no-sniff header applied.
    /// </summary>
    private static async Task<IResult> ServeForWebAppAsync(
        HttpContext ctx,
        Attachment attachment,
        CancellationToken cancellationToken)
    {
        var storedRelativePath = attachment.FilePath;
        if (string.IsNullOrWhiteSpace(storedRelativePath) || !File.Exists(storedRelativePath))
        {
            return NotFound("Media file not found on disk");
        }

        var sourceFileName = attachment.FileName ?? storedRelativePath;
        var rawContentType = MediaContentTypes.Resolve(attachment.MimeType, sourceFileName);
        var clientContentType = MediaContentTypes.ResolveForWebApp(attachment.MimeType, sourceFileName);

        if (MediaContentTypes.IsInertReject(clientContentType))
        {
            return UnsupportedMedia(
                $"Content type '{clientContentType}' is not served inline for security reasons.");
        }

        if (MediaContentTypes.IsHeic(rawContentType))
        {
            var heicBytes = await File.ReadAllBytesAsync(storedRelativePath, cancellationToken).ConfigureAwait(false);
            var rasterised = WicImageRasterizer.RasterizeToJpeg(heicBytes, WebAppHeicTargetHeightPx, 85);
            if (rasterised is null)
            {
                return UnsupportedMedia(
                    $"HEIC attachment '{attachment.AttachmentId}' could not be rasterized for the browser.");
            }

            ctx.Response.Headers[NoSniffHeader] = NoSniffValue;
            return Results.Bytes(rasterised, contentType: "image/jpeg", enableRangeProcessing: true);
        }

        ctx.Response.Headers[NoSniffHeader] = NoSniffValue;
        return Results.File(
            path: storedRelativePath,
            contentType: clientContentType,
            enableRangeProcessing: true);
    }

    internal static async Task<IResult> GetThumbnailBytes(
        string attachmentId,
        IAttachmentRepository attachmentRepository,
        IThumbnailService thumbnailService,
        IDeviceContextAccessor deviceContext,
        HttpContext ctx,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(attachmentId))
        {
            return ValidationError("attachmentId is required");
        }

        var deviceUdid = deviceContext.Current.Device.Udid;
        var attachment = await attachmentRepository.GetByAttachmentIdAsync(
            deviceUdid,
            attachmentId,
            cancellationToken);
        if (attachment is null)
        {
            return NotFound($"Attachment '{attachmentId}' not found");
        }

        ThumbnailKey key = attachment.MimeType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true
            ? new ThumbnailKey.Video(attachmentId)
            : new ThumbnailKey.Attachment(attachmentId);

        var request = new ThumbnailRequest(
            deviceUdid,
            key,
            ThumbnailFormat.Jpeg,
            new ThumbnailSize(400, 400, false, null));

        var result = await thumbnailService.GetAsync(request, cancellationToken);
        if (result.Status != ThumbnailStatus.Ok || string.IsNullOrEmpty(result.FilePath))
        {
            return NotFound(result.ErrorReason ?? $"Thumbnail for '{attachmentId}' could not be generated");
        }

        // Thumbnails are always rasterised to JPEG by the thumbnail subsystem,
        // so the served content type is known exactly here.
        return ServeFile(ctx, result.FilePath, "image/jpeg", null);
    }

    internal static IResult ServeFile(
        HttpContext ctx,
        string? filePath,
        string? declaredMimeType,
        string? fileName)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return NotFound("Media file not found on disk");
        }

        var contentType = MediaContentTypes.Resolve(declaredMimeType, fileName ?? filePath);

        // Inert containers / script-capable media must never be served inline:
        // combined with `inline` content disposition they become stored-XSS on
        // the viewer's origin. Reject with a JSON 415 error instead of
        // downgrading to application/octet-stream.
        if (MediaContentTypes.IsInertReject(contentType))
        {
            return UnsupportedMedia(
                $"Content type '{contentType}' is not served inline for security reasons.");
        }

        ctx.Response.Headers[NoSniffHeader] = NoSniffValue;
        return Results.File(
            path: filePath,
            contentType: contentType,
            enableRangeProcessing: true);
    }

    internal static IResult ValidationError(string message)
        => JsonError(StatusCodes.Status400BadRequest, "VALIDATION_FAILED", message);

    internal static IResult NotFound(string message)
        => JsonError(StatusCodes.Status404NotFound, "NOT_FOUND", message);

    private static IResult UnsupportedMedia(string message)
        => JsonError(StatusCodes.Status415UnsupportedMediaType, "VALIDATION_FAILED", message);

    private static IResult JsonError(int statusCode, string errorCode, string message)
    {
        var payload = new MediaErrorResponse
        {
            Success = false,
            ErrorCode = errorCode,
            ErrorMessage = message
        };
        return Results.Json(payload, statusCode: statusCode);
    }

    private sealed class MediaErrorResponse : WeltaVio.Core.IPC.Messages.ResponseBase
    {
    }
}
