/*
 * Makes a JPEG thumbnail from one frame of a video attachment. The file path is looked up in a
 * short-lived scope, ffprobe supplies the duration that picks the seek offset, and ffmpeg writes a
 * single frame to a uniquely named temporary PNG, which ImageSharp loads, fits within 400x400 and
 * encodes as JPEG. Both external calls are bounded by a timeout; a timeout, missing file or failed
 * decode gives null, caller cancellation is rethrown, and the temporary file is deleted
 * afterwards.
 */
using Microsoft.Extensions.DependencyInjection;
using WeltaVio.Service.Interfaces;
using FFMpegCore;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;
using System.IO;

namespace WeltaVio.Service.Thumbnails.Decoders;

/// <summary>
/// Extracts a single frame of a video attachment as a JPEG thumbnail.
/// Renders the frame via FFMpegCore, resizes to 400px longest edge, and encodes as
/// JPEG quality 85. Returns null on any extraction failure.
/// </summary>
internal sealed class VideoFrameDecoder : IThumbnailDecoder
{
    // Frame at 1 second is typically non-black; fall back to 0s for very short clips.
    private static readonly TimeSpan DefaultCaptureOffset = TimeSpan.FromSeconds(1);
    private const int ThumbnailLongEdge = 400;
    private const int FFmpegTimeoutSeconds = 10;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<VideoFrameDecoder> _logger;

    public VideoFrameDecoder(
        IServiceScopeFactory scopeFactory,
        Microsoft.Extensions.Logging.ILogger<VideoFrameDecoder> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public bool CanHandle(ThumbnailKey key) => key is ThumbnailKey.Video;

    public async Task<byte[]?> DecodeAsync(ThumbnailRequest request, CancellationToken cancellationToken)
    {
        if (request.Key is not ThumbnailKey.Video videoKey)
            return null;

        string? filePath;
        await using (var scope = _scopeFactory.CreateAsyncScope())
        {
            DecoderScopeContext.Seed(scope, request.Udid);
            var attachRepo = scope.ServiceProvider.GetRequiredService<IAttachmentRepository>();
            var attachment = await attachRepo.GetByAttachmentIdAsync(request.Udid, videoKey.AttachmentId, cancellationToken)
                .ConfigureAwait(false);

            if (attachment is null)
            {
                _logger.LogDebug("VideoFrameDecoder: attachment {AttachmentId} not found",
                    videoKey.AttachmentId);
                return null;
            }

            filePath = attachment.FilePath;
        }

        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            _logger.LogDebug("VideoFrameDecoder: file not found at {FilePath}", filePath);
            return null;
        }

        // A probe failure or timeout gives null here, which ResolveOffset turns into a zero offset
        // rather than failing the decode.
        var probe = await ProbeAsync(filePath).ConfigureAwait(false);
        var captureOffset = ResolveOffset(probe);
        var tempDir = Shared.Environment.EnvironmentalTruth.TempRootFor("vthumb");
        Directory.CreateDirectory(tempDir);
        // A new GUID per call keeps concurrent decodes from writing to the same file.
        var tempPath = Path.Combine(tempDir, $"sh-vthumb-{Guid.NewGuid():N}.png");

        try
        {
            // Linked so that either the caller's token or the ten-second limit stops the wait.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(FFmpegTimeoutSeconds));
            try
            {
                await Task.Run(() => SnapshotToFile(filePath, tempPath, captureOffset), cts.Token)
                    .WaitAsync(cts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached only when the linked token fired but the caller's did not, that is on
                // the timeout.
                _logger.LogWarning("VideoFrameDecoder: FFmpeg timed out for {AttachmentId}",
                    videoKey.AttachmentId);
                return null;
            }

            // ffmpeg can finish without writing a frame; an absent or empty file means no
            // thumbnail.
            if (!File.Exists(tempPath) || new FileInfo(tempPath).Length == 0)
                return null;

            using var image = Image.Load(tempPath);
            // Max mode fits the frame inside the box while keeping its aspect, e.g. 1920x1080
            // becomes 400x225.
            image.Mutate(x => x.Resize(new ResizeOptions
            {
                Size = new Size(ThumbnailLongEdge, ThumbnailLongEdge),
                Mode = ResizeMode.Max
            }));

            using var ms = new MemoryStream();
            image.SaveAsJpeg(ms, new JpegEncoder { Quality = 85 });
            return ms.ToArray();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "VideoFrameDecoder: decode failed for {AttachmentId}",
                videoKey.AttachmentId);
            return null;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the decode result.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// Seeks on the input before decoding, then writes exactly one frame as image2; throwOnError
    /// turns an ffmpeg failure into an exception that DecodeAsync logs and maps to null.
    /// </summary>
    private static void SnapshotToFile(string filePath, string outputPath, TimeSpan captureOffset)
    {
        FFMpegArguments
            .FromFileInput(filePath, verifyExists: true, options => options.Seek(captureOffset))
            .OutputToFile(outputPath, overwrite: true, options => options
                .WithFrameOutputCount(1)
                .ForceFormat("image2"))
            .ProcessSynchronously(throwOnError: true);
    }

    private static async Task<IMediaAnalysis?> ProbeAsync(string filePath)
    {
        try
        {
            // Bounded like the snapshot, so a stalled ffprobe gives no probe instead of hanging the decode.
            return await Task.Run(() => FFProbe.Analyse(filePath)).WaitAsync(TimeSpan.FromSeconds(FFmpegTimeoutSeconds)).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns one second when the probed duration is at least one second, otherwise zero; e.g. a
    /// 0.6 s clip or an unknown duration seeks to 0.
    /// </summary>
    private static TimeSpan ResolveOffset(IMediaAnalysis? probe)
    {
        var duration = probe?.Duration ?? TimeSpan.Zero;
        if (duration <= TimeSpan.Zero) return TimeSpan.Zero;
        return duration >= DefaultCaptureOffset ? DefaultCaptureOffset : TimeSpan.Zero;
    }
}
