/*
 * Serves the thumbnail endpoints, each running inside HandlerInvoker.RunAsync. Most handlers turn
 * request strings into ThumbnailFormat, ThumbnailSize and ThumbnailKey values and delegate to
 * IThumbnailService; the diagnostics handler reads IThumbnailDiagnostics instead. Batch and
 * link-preview requests await the service and return file paths with a status string. Prewarm
 * starts a background warm and returns at once, the wipe handler evicts through a zero-byte disk
 * cap, and diagnostics turns per-key metrics into DTOs.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Service.Infrastructure;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Thumbnails;

namespace WeltaVio.Service.Extensions;

internal static class ThumbnailHandlers
{
    public static Task<IResult> GetBatch(
        GetThumbnailBatchRequest request,
        IAttachmentRepository attachmentRepository,
        IThumbnailService thumbnailService,
        IDeviceContextAccessor deviceContext,
        ILogger<Program> logger,
        CancellationToken cancellationToken) =>
        HandlerInvoker.RunAsync(logger, nameof(GetBatch), null, async () =>
        {
            // A null or empty item list returns success with no results rather than an error.
            if (request.Items == null || request.Items.Count == 0)
            {
                return new GetThumbnailBatchResponse
                {
                    Success = true,
                    Results = Array.Empty<ThumbnailBatchResult>(),
                };
            }

            // The device UDID is read once, before the parallel loop, so every item in the batch
            // targets the same device.
            var deviceUdid = deviceContext.Current.Device.Udid;

            var items = request.Items;
            // Each task writes only its own slot, so results keep request order whatever order
            // items finish in, and no locking is needed.
            var results = new ThumbnailBatchResult[items.Count];

            // At most eight thumbnails are fetched concurrently; the request token stops
            // scheduling on cancellation and reaches each GetAsync as ct.
            var parallelOptions = new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = 8,
            };

            await Parallel.ForEachAsync(
                Enumerable.Range(0, items.Count),
                parallelOptions,
                async (idx, ct) =>
                {
                    var item = items[idx];
                    try
                    {
                        // Any Format other than Png, compared case-insensitively, falls back to
                        // Jpeg: png gives Png, and webp gives Jpeg.
                        var format = item.Format.Equals("Png", StringComparison.OrdinalIgnoreCase)
                            ? ThumbnailFormat.Png
                            : ThumbnailFormat.Jpeg;

                        var size = new ThumbnailSize(
                            MaxWidth: item.MaxWidth,
                            MaxHeight: item.MaxHeight);

                        // Kind video selects a Video key; every other kind, including unknown
                        // ones, is treated as an attachment.
                        ThumbnailKey key = item.Kind.Equals("video", StringComparison.OrdinalIgnoreCase)
                            ? new ThumbnailKey.Video(item.AttachmentId)
                            : new ThumbnailKey.Attachment(item.AttachmentId);

                        var req = new ThumbnailRequest(deviceUdid, key, format, size);
                        var result = await thumbnailService.GetAsync(req, ct).ConfigureAwait(false);

                        results[idx] = new ThumbnailBatchResult(
                            AttachmentId: item.AttachmentId,
                            FilePath: result.FilePath,
                            Status: result.Status.ToString());
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so it ends the whole batch instead of being
                        // recorded as a per-item failure.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is logged at debug level and recorded as
                        // DecodeFailed with no path, so one bad item cannot fail the batch.
                        logger.LogDebug(ex, "GetBatch: non-fatal error for attachment {AttachmentId}", item.AttachmentId);
                        results[idx] = new ThumbnailBatchResult(
                            AttachmentId: item.AttachmentId,
                            FilePath: null,
                            Status: nameof(ThumbnailStatus.DecodeFailed));
                    }
                }).ConfigureAwait(false);

            return new GetThumbnailBatchResponse
            {
                Success = true,
                Results = results.ToList(),
            };
        }, cancellationToken);

    public static Task<IResult> Prewarm(
        PrewarmThumbnailsRequest request,
        IThumbnailService thumbnailService,
        IDeviceContextAccessor deviceContext,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        // A blank ChatId produces a validation error, which is handed to the invoker together with
        // the body; a non-blank ChatId passes null.
        var validationError = string.IsNullOrWhiteSpace(request.ChatId)
            ? HandlerHelpers.ValidationError("ChatId is required")
            : null;

        return HandlerInvoker.RunAsync(logger, nameof(Prewarm), validationError, () =>
        {
            var deviceUdid = deviceContext.Current.Device.Udid;
            var format = request.Format.Equals("Png", StringComparison.OrdinalIgnoreCase)
                ? ThumbnailFormat.Png
                : ThumbnailFormat.Jpeg;

            var size = new ThumbnailSize(
                MaxWidth: request.MaxWidth,
                MaxHeight: request.MaxHeight);

            // MaxCount and OrderBy pass through unchanged, leaving it to the service how many of
            // the chat's thumbnails to warm and in what order.
            var prewarmReq = new PrewarmRequest(
                Udid: deviceUdid,
                ChatId: request.ChatId,
                Format: format,
                Size: size,
                MaxCount: request.MaxCount,
                OrderBy: request.OrderBy);

            // Fire-and-forget: do NOT await. Return immediately and let the
            // background drain continue to warm the cache.
            _ = thumbnailService.PrewarmAsync(prewarmReq, CancellationToken.None);

            // Because the warm is started with CancellationToken.None, cancelling this request
            // does not stop it, and any failure of that task is not observed here.
            return Task.FromResult<PrewarmThumbnailsResponse>(new()
            {
                Success = true,
            });
        }, cancellationToken);
    }

    public static Task<IResult> GetDiagnostics(
        IThumbnailDiagnostics diagnostics,
        ILogger<Program> logger,
        CancellationToken cancellationToken) =>
        HandlerInvoker.RunAsync(logger, nameof(GetDiagnostics), () =>
        {
            logger.LogDebug("GetDiagnostics: request received");

            var metrics = diagnostics.GetCurrent();

            // Percentile decode times are TimeSpans converted to fractional milliseconds, so 1.5
            // ms stays 1.5 rather than being truncated; keys are copied as they are.
            var byKeyDto = metrics.ByKey.ToDictionary(
                kvp => kvp.Key,
                kvp => new KeyMetricsDto
                {
                    Hits = kvp.Value.Hits,
                    Misses = kvp.Value.Misses,
                    DecodeFails = kvp.Value.DecodeFails,
                    P50DecodeMs = kvp.Value.P50Decode.TotalMilliseconds,
                    P95DecodeMs = kvp.Value.P95Decode.TotalMilliseconds,
                    P99DecodeMs = kvp.Value.P99Decode.TotalMilliseconds,
                });

            return Task.FromResult<GetThumbnailDiagnosticsResponse>(new()
            {
                Success = true,
                ByKey = byKeyDto,
                TotalDiskBytes = metrics.TotalDiskBytes,
            });
        }, cancellationToken);

    public static Task<IResult> WipeCache(
        IThumbnailService thumbnailService,
        ILogger<Program> logger,
        CancellationToken cancellationToken) =>
        HandlerInvoker.RunAsync(logger, nameof(WipeCache), async () =>
        {
            logger.LogInformation("WipeCache: wiping entire thumbnail cache");

            // The wipe is expressed as a disk-cap eviction with a cap of zero bytes, matching the
            // log line that says the entire cache is wiped.
            await thumbnailService.EvictAsync(
                new EvictionPolicy.EnforceDiskCap(MaxBytes: 0),
                cancellationToken).ConfigureAwait(false);

            return new WipeThumbnailCacheResponse
            {
                Success = true,
            };
        }, cancellationToken);

    public static Task<IResult> GetLinkPreview(
        GetLinkPreviewThumbnailRequest request,
        IThumbnailService thumbnailService,
        IDeviceContextAccessor deviceContext,
        ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        var validationError = string.IsNullOrWhiteSpace(request.MessageId)
            ? HandlerHelpers.ValidationError("MessageId is required")
            : null;

        return HandlerInvoker.RunAsync(logger, nameof(GetLinkPreview), validationError, async () =>
        {
            var deviceUdid = deviceContext.Current.Device.Udid;
            var format = request.Format.Equals("Png", StringComparison.OrdinalIgnoreCase)
                ? ThumbnailFormat.Png
                : ThumbnailFormat.Jpeg;

            var size = new ThumbnailSize(
                MaxWidth: request.MaxWidth,
                MaxHeight: request.MaxHeight);

            // Link previews are keyed by message id rather than attachment id; as in the batch
            // handler, the status enum is returned as its name string.
            var key = new ThumbnailKey.LinkPreview(request.MessageId);
            var req = new ThumbnailRequest(deviceUdid, key, format, size);
            var result = await thumbnailService.GetAsync(req, cancellationToken).ConfigureAwait(false);

            return new GetLinkPreviewThumbnailResponse
            {
                Success = true,
                FilePath = result.FilePath,
                Status = result.Status.ToString(),
            };
        }, cancellationToken);
    }
}
