/*
 * Keeps a disk cache of thumbnail images, one file per udid, key, size and format, next to failure
 * sentinel files that record a recent decode failure. GetAsync merges concurrent requests for the
 * same cache key into one shared task. That task returns the cached file, or a stored failure
 * reason while a sentinel is under 24 hours old, or else runs the first decoder that accepts the
 * key and writes its bytes to disk. PrewarmAsync looks up a chat's newest image and video
 * attachments through a scoped repository and queues them on a bounded channel. Four background
 * workers started by the constructor read that channel and call GetAsync. EvictAsync removes files
 * in one of three ways: oldest modification time first down to a disk cap, every variant of a
 * chat's attachments, or every variant of one attachment.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Orchestration;
using WeltaVio.Service.Thumbnails.Decoders;

namespace WeltaVio.Service.Thumbnails;

/// <summary>
/// Shared by every caller and every prewarm worker, so all state below is held in concurrent
/// collections or a channel.
/// </summary>
public sealed class ThumbnailService : IThumbnailService
{
    // MARK: - Internal state

    private readonly string _cacheRoot;
    /// <summary>
    /// Decoders are tried in enumeration order, and the first whose CanHandle accepts the key does
    /// the decode, so registration order decides which one wins when several match.
    /// </summary>
    private readonly IEnumerable<IThumbnailDecoder> _decoders;
    private readonly IThumbnailDiagnostics _diagnostics;
    private readonly ILogger<ThumbnailService> _logger;
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Maps each cache key to its running decode task so duplicate requests await the same work;
    /// entries are removed once the task completes.
    /// </summary>
    private readonly ConcurrentDictionary<(string Udid, string Key, string Format, string Size), Task<ThumbnailResult>> _inflight = new();

    // MARK: - Pre-warm channel

    private const int PrewarmWorkerCount = 4;
    /// <summary>
    /// When 2000 jobs are queued, DropOldest discards the oldest queued job instead of making the
    /// writer wait, so PrewarmAsync never blocks on a full channel.
    /// </summary>
    private const int PrewarmChannelCapacity = 2000;

    private readonly Channel<PrewarmJob> _prewarmChannel =
        Channel.CreateBounded<PrewarmJob>(new BoundedChannelOptions(PrewarmChannelCapacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = false,
            SingleWriter = false
        });

    /// <summary>
    /// Holds one token source per udid and chat; each PrewarmAsync call cancels and replaces the
    /// previous one so jobs from an older batch are skipped.
    /// </summary>
    private readonly ConcurrentDictionary<(string Udid, string ChatId), CancellationTokenSource> _prewarmCancellation = new();

    /// <summary>
    /// The job carries its batch's token so a worker can tell whether a newer batch has replaced it
    /// before doing any work.
    /// </summary>
    private readonly record struct PrewarmJob(ThumbnailRequest Request, CancellationToken ChatCancellationToken);

    // MARK: - Constructor

    public ThumbnailService(
        StorageConfiguration storageConfig,
        IEnumerable<IThumbnailDecoder> decoders,
        IThumbnailDiagnostics diagnostics,
        IServiceScopeFactory scopeFactory,
        ILogger<ThumbnailService> logger)
    {
        _cacheRoot = GetCacheRoot(storageConfig);
        _decoders = decoders;
        _diagnostics = diagnostics;
        _scopeFactory = scopeFactory;
        _logger = logger;

        // Best-effort startup sweep — clear stale failure sentinels from the previous session.
        try
        {
            // Runs synchronously before the workers start, so a sentinel left by an earlier
            // session cannot block a decode in this one.
            SweepFailSentinels();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ThumbnailService: failed to sweep failure sentinels at startup");
        }

        // The worker tasks are not stored; each one loops over the channel reader for as long as
        // the reader yields jobs.
        for (var i = 0; i < PrewarmWorkerCount; i++)
            Task.Run(RunPrewarmWorkerAsync);
    }

    /// <summary>
    /// Sentinel files are named <c>_fail_&lt;original&gt;</c>, start with the
    /// reserved <c>_fail_</c> prefix, and live alongside the cached thumbnail
    /// files under the same parent directory.
    /// </summary>
    private void SweepFailSentinels()
    {
        // A cache root that does not exist yet means there are no sentinels to clear.
        if (!Directory.Exists(_cacheRoot))
            return;

        var cleared = 0;
        // Searches every subdirectory, both per-device and _shared, because sentinels sit next to
        // their thumbnail wherever it lives.
        foreach (var sentinel in Directory.EnumerateFiles(_cacheRoot, "_fail_*", SearchOption.AllDirectories))
        {
            try
            {
                // A delete that fails is logged and skipped, so one locked file does not stop the
                // rest of the sweep.
                File.Delete(sentinel);
                cleared++;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "ThumbnailService: could not delete sentinel {Path}", sentinel);
            }
        }

        if (cleared > 0)
            _logger.LogInformation("ThumbnailService: cleared {Count} stale failure sentinels", cleared);
    }

    // MARK: - Negative cache (failure sentinels)

    private static readonly TimeSpan SentinelWindow = TimeSpan.FromHours(24);
    /// <summary>
    /// Limits the modification-time refresh on a cache hit to once per hour per file.
    /// </summary>
    private static readonly TimeSpan MtimeTouchDebounce = TimeSpan.FromHours(1);

    /// <summary>
    /// Computes the sentinel path for a given cached thumbnail path. The sentinel lives in
    /// the same directory as the thumbnail file with a reserved prefix
    /// so it can be skipped during disk eviction and cascade enumeration.
    /// </summary>
    private static string GetFailSentinelPath(string bytesPath)
    {
        // Example: root/U/attachment/abc-256x256.jpg maps to
        // root/U/attachment/_fail_abc-256x256.jpg.
        var dir = Path.GetDirectoryName(bytesPath)!;
        var name = Path.GetFileName(bytesPath);
        return Path.Combine(dir, FailSentinelPrefix + name);
    }

    /// <summary>True if the path is a fail sentinel (or would be enumerated as one).</summary>
    internal static bool IsFailSentinel(string path) =>
        Path.GetFileName(path).StartsWith(FailSentinelPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Enumeration, accounting and eviction all recognise sentinels by this prefix, so a thumbnail
    /// file name must not start with it.
    /// </summary>
    private const string FailSentinelPrefix = "_fail_";

    // MARK: - IThumbnailService

    public Task<ThumbnailResult> GetAsync(
        ThumbnailRequest request,
        CancellationToken cancellationToken = default)
    {
        // The key is made of strings so that equal requests compare equal as dictionary keys; see
        // SerializeKey and SerializeSize.
        var cacheKey = BuildCacheKey(request);

        // Concurrent requests for the same udid, key, format and size share one decode. The shared
        // task runs without any caller's token; each caller waits on it with its own token.
        var task = _inflight.GetOrAdd(cacheKey, _ => ExecuteGetAsync(request, cacheKey, CancellationToken.None));
        // A hit path finishes without awaiting, so ExecuteGetAsync's finally can run before
        // GetOrAdd stores the task and leave a finished entry behind. This removal clears it, and
        // the key-and-value overload removes it only while the stored task is still this one.
        if (task.IsCompleted)
            _inflight.TryRemove(KeyValuePair.Create(cacheKey, task));

        // Cancelling the caller's token ends only that caller's wait; the shared decode keeps
        // running for the other waiters and still writes the file to the cache.
        return task.WaitAsync(cancellationToken);
    }

    public async Task PrewarmAsync(PrewarmRequest request, CancellationToken cancellationToken = default)
    {
        var chatKey = (request.Udid, request.ChatId);

        // Cancel and replace any in-flight pre-warm batch for this chat
        if (_prewarmCancellation.TryRemove(chatKey, out var existing))
        {
            // Cancelling the old source makes workers drop its queued jobs and stops the old
            // PrewarmAsync loop from queuing more.
            existing.Cancel();
            existing.Dispose();
        }

        var newCts = new CancellationTokenSource();
        // The new source is registered before the attachment lookup, so it stays registered even
        // if the lookup fails.
        _prewarmCancellation[chatKey] = newCts;
        var chatToken = newCts.Token;

        // Resolve attachments for the chat
        List<Models.Attachment> attachments;
        try
        {
            // A fresh async scope per call gives the repository its own scoped services, which are
            // disposed when the block ends.
            await using var scope = _scopeFactory.CreateAsyncScope();
            // Must run before the repository is resolved, because scoped helpers read the device
            // context that this call sets.
            SeedDeviceContextScope(scope, request.Udid);
            var messageRepo = scope.ServiceProvider.GetRequiredService<IMessageQueryRepository>();
            attachments = await messageRepo.GetAttachmentsForChatAsync(
                new GetAttachmentsForChatRequest { ChatId = request.ChatId },
                cancellationToken);
        }
        catch (Exception ex)
        {
            // A failed lookup queues nothing, and the exception does not reach the caller.
            _logger.LogWarning(ex, "PrewarmAsync: failed to fetch attachments for chat {ChatId}", request.ChatId);
            return;
        }

        // Keeps only image/ or video/ MIME types whose file exists on disk, newest first, capped
        // at MaxCount; a MaxCount of zero or less leaves the list empty.
        var eligible = attachments
            .Where(a => a.MimeType is not null &&
                        (a.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ||
                         a.MimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase)) &&
                        File.Exists(a.FilePath))
            .OrderByDescending(a => a.CreatedAt)
            .Take(request.MaxCount)
            .ToList();

        foreach (var attachment in eligible)
        {
            // Stops queuing as soon as a later PrewarmAsync for the same chat cancels this batch.
            if (chatToken.IsCancellationRequested)
                break;

            // A video/ MIME type becomes a Video key and anything else here, which after the
            // filter means image/, becomes an Attachment key.
            var isVideo = attachment.MimeType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true;
            ThumbnailKey key = isVideo
                ? new ThumbnailKey.Video(attachment.AttachmentId)
                : new ThumbnailKey.Attachment(attachment.AttachmentId);

            var prewarmRequest = new ThumbnailRequest(
                request.Udid,
                key,
                request.Format,
                request.Size);

            var job = new PrewarmJob(prewarmRequest, chatToken);
            // The caller's token cancels only this write; the job itself carries the batch token.
            await _prewarmChannel.Writer.WriteAsync(job, cancellationToken);
        }
    }

    /// <summary>
    /// Only the cascade policy does asynchronous work; the disk-cap and source-mismatch policies
    /// run synchronously on the calling thread and return a completed task.
    /// </summary>
    public Task EvictAsync(EvictionPolicy policy, CancellationToken cancellationToken = default)
    {
        switch (policy)
        {
            case EvictionPolicy.EnforceDiskCap diskCap:
                EvictByDiskCap(diskCap.MaxBytes);
                break;

            case EvictionPolicy.CascadeChatDelete cascade:
                return EvictChatAsync(cascade.Udid, cascade.ChatId, cancellationToken);

            case EvictionPolicy.SourceMismatch sourceMismatch:
                EvictAttachment(sourceMismatch.Udid, sourceMismatch.AttachmentId);
                break;

            default:
                // An unknown policy is logged and ignored rather than thrown.
                _logger.LogWarning("ThumbnailService.EvictAsync: unknown policy type {PolicyType}", policy.GetType().Name);
                break;
        }

        return Task.CompletedTask;
    }

    // MARK: - Disk accounting

    /// <summary>Sum of all cached thumbnail file sizes under the cache root.</summary>
    internal long MeasureDiskUsage()
    {
        if (!Directory.Exists(_cacheRoot))
            return 0;

        var total = 0L;
        // Sentinels are excluded, so the total counts thumbnail bytes only.
        foreach (var fi in EnumerateBytesFiles(_cacheRoot))
        {
            // A file whose length cannot be read, for example because it was deleted during
            // enumeration, adds nothing.
            try { total += fi.Length; }
            catch { ; }
        }

        return total;
    }

    // MARK: - Disk cap eviction

    private const double DiskCapHysteresisFraction = 0.9;

    /// <summary>
    /// Deletes thumbnails, oldest modification time first, until usage is at or below 90% of the
    /// cap; a cap of zero deletes every thumbnail.
    /// </summary>
    private void EvictByDiskCap(long maxBytes)
    {
        if (!Directory.Exists(_cacheRoot))
            return;

        // A zero cap (the wipe) also clears every failure sentinel, so a failed thumbnail decodes again.
        if (maxBytes == 0L)
            SweepFailSentinels();

        // The list is built once so that the size total and the sort order come from the same
        // snapshot of files.
        var fileInfos = EnumerateBytesFiles(_cacheRoot).ToList();
        var totalBytes = fileInfos.Sum(fi => SafeLength(fi));

        // Example: a cap of 1000 bytes gives a target of 900, so 950 bytes in use triggers
        // eviction down to 900 or less. A cap of zero gives -1, which every total exceeds, and the
        // loop below never stops early.
        var targetBytes = maxBytes == 0L ? -1L : (long)(maxBytes * DiskCapHysteresisFraction);

        if (totalBytes <= targetBytes)
        {
            _logger.LogDebug(
                "ThumbnailService: disk cap sweep — usage {UsageBytes} <= target {TargetBytes}, no eviction needed",
                totalBytes,
                targetBytes);
            return;
        }

        // LRU by file modification time (oldest first) — LRU is achieved by touching mtime on each hit.
        var sorted = fileInfos.OrderBy(fi => SafeLastWriteTimeUtc(fi)).ToList();

        // Tracks estimated usage as files are removed; a file that fails to delete does not reduce
        // it, so the loop moves on to the next oldest file.
        var remaining = totalBytes;
        var evictedBytes = 0L;

        foreach (var fi in sorted)
        {
            // A negative target, used for the zero cap, skips this stop so the whole list is
            // deleted.
            if (targetBytes >= 0 && remaining <= targetBytes)
                break;

            // The size is read before the delete so it can still be subtracted once the file is
            // gone.
            var fileSize = SafeLength(fi);
            try
            {
                File.Delete(fi.FullName);

                // Also delete any fail sentinel sharing this filename so the next request
                // gets a clean slate after the bytes are gone.
                var sentinel = GetFailSentinelPath(fi.FullName);
                if (File.Exists(sentinel))
                    File.Delete(sentinel);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "ThumbnailService: could not delete {FilePath}", fi.FullName);
                continue;
            }

            remaining -= fileSize;
            evictedBytes += fileSize;
        }

        // Only records an eviction when at least one byte was removed.
        if (evictedBytes > 0)
            _diagnostics.RecordEviction(evictedBytes);

        _logger.LogInformation(
            "ThumbnailService: disk cap sweep complete — evicted {EvictedBytes} bytes, usage ~{AfterBytes} bytes",
            evictedBytes,
            remaining);
    }

    // MARK: - Cascade chat delete

    /// <summary>
    /// Propagates a device-scoped <see cref="DeviceContext"/> onto the background
    /// thumbnail scope before any scoped read/write helper runs.
    /// </summary>
    private static void SeedDeviceContextScope(IServiceScope scope, string udid)
    {
        // Both services come from the new scope, so the context set here is visible only to
        // services resolved from that same scope.
        var accessor = scope.ServiceProvider.GetRequiredService<IDeviceContextAccessor>();
        var pathResolver = scope.ServiceProvider.GetRequiredService<IDevicePathResolver>();
        accessor.Current = new DeviceContext
        {
            Device = new global::WeltaVio.Devices.Contracts.Models.Device
            {
                // Only Udid and DatabasePath come from the device; the name, model and version are
                // fixed labels for background work.
                Udid = udid,
                DatabasePath = pathResolver.GetDatabasePath(udid),
                DeviceName = "Background",
                DeviceModel = "ThumbnailService",
                ProductVersion = "Unknown",
            },
            Options = null,
        };
    }

    /// <summary>
    /// Looks up the chat's attachment ids and deletes every cached variant of each one, recording
    /// the bytes freed as a single eviction.
    /// </summary>
    private async Task EvictChatAsync(string udid, string chatId, CancellationToken cancellationToken)
    {
        List<string> attachmentIds;
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            SeedDeviceContextScope(scope, udid);
            var messageRepo = scope.ServiceProvider.GetRequiredService<IMessageQueryRepository>();
            var attachments = await messageRepo.GetAttachmentsForChatAsync(
                new GetAttachmentsForChatRequest { ChatId = chatId },
                cancellationToken);
            // Only the ids are kept, because cached file names begin with the attachment id.
            attachmentIds = attachments.Select(a => a.AttachmentId).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ThumbnailService: cascade evict — failed to fetch attachments for chat {ChatId}", chatId);
            return;
        }

        // A chat with no attachments returns before anything is logged or recorded.
        if (attachmentIds.Count == 0)
            return;

        var totalBytes = 0L;
        var deletedFiles = 0;

        foreach (var attachmentId in attachmentIds)
        {
            var (bytes, files) = DeleteAttachmentVariants(udid, attachmentId);
            totalBytes += bytes;
            deletedFiles += files;
        }

        if (totalBytes > 0)
            _diagnostics.RecordEviction(totalBytes);

        _logger.LogInformation(
            "ThumbnailService: cascade evict — removed {Count} thumbnail files for chat {ChatId} ({EvictedBytes} bytes)",
            deletedFiles,
            chatId,
            totalBytes);
    }

    // MARK: - Source-mismatch eviction

    private void EvictAttachment(string udid, string attachmentId)
    {
        // Uses the same deletion as the chat cascade, limited to one attachment, so a changed
        // source file is decoded again on the next request.
        var (bytes, files) = DeleteAttachmentVariants(udid, attachmentId);

        if (bytes > 0)
            _diagnostics.RecordEviction(bytes);

        _logger.LogDebug(
            "ThumbnailService: source-mismatch evict — removed {Count} files for attachment {AttachmentId}",
            files,
            attachmentId);
    }

    /// <summary>
    /// Delete all thumbnail variants (any format, any size) for an attachment across all key kinds.
    /// Returns (totalBytes, deletedFileCount).
    /// </summary>
    private (long Bytes, int Files) DeleteAttachmentVariants(string udid, string attachmentId)
    {
        // Bytes counts thumbnail files only, while Files counts deleted thumbnails and sentinels
        // together.
        var bytes = 0L;
        var files = 0;

        // Attachment-owned key kinds use {attachmentId}-* naming.
        string[] dirs = ["attachment", "video", "genmoji", "vcardphoto"];

        // Only these four directories are searched, so linkpreview, avatarphoto and _shared
        // entries are kept.
        foreach (var dir in dirs)
        {
            // Example: root/U/video for udid U.
            var deviceDir = Path.Combine(_cacheRoot, udid, dir);
            if (!Directory.Exists(deviceDir))
                continue;

            IEnumerable<string> matches;
            IEnumerable<string> sentinelMatches;
            try
            {
                // The pattern "abc-*" matches every size and format variant of attachment abc,
                // such as abc-256x256.jpg and abc-0x0.png.
                matches = Directory.EnumerateFiles(deviceDir, $"{attachmentId}-*", SearchOption.TopDirectoryOnly);
                // Sentinel names start with the prefix, so the thumbnail pattern does not match
                // them and they need a separate search.
                sentinelMatches = Directory.EnumerateFiles(deviceDir, $"{FailSentinelPrefix}{attachmentId}-*", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "ThumbnailService: enumeration failed in {Dir}", deviceDir);
                continue;
            }

            foreach (var path in matches)
            {
                try
                {
                    bytes += new FileInfo(path).Length;
                    File.Delete(path);
                    files++;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "ThumbnailService: could not delete {FilePath}", path);
                }
            }

            foreach (var path in sentinelMatches)
            {
                try
                {
                    File.Delete(path);
                    files++;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "ThumbnailService: could not delete sentinel {FilePath}", path);
                }
            }
        }

        return (bytes, files);
    }

    // MARK: - Pre-warm worker

    private async Task RunPrewarmWorkerAsync()
    {
        // ReadAllAsync is given no token, so each worker keeps waiting for jobs until the channel
        // is completed.
        await foreach (var job in _prewarmChannel.Reader.ReadAllAsync())
        {
            // Discard jobs whose chat-scoped token has already been cancelled (superseded batch)
            if (job.ChatCancellationToken.IsCancellationRequested)
                continue;

            try
            {
                // Going through GetAsync lets prewarm share in-flight decodes with foreground
                // requests. The batch token cancels only this worker's wait, not the shared
                // decode.
                await GetAsync(job.Request, job.ChatCancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Expected when a newer pre-warm batch supersedes this one
            }
            catch (Exception ex)
            {
                // Any other failure is logged at debug level and the worker moves on to the next
                // job.
                _logger.LogDebug(ex, "PrewarmWorker: non-fatal error generating thumbnail for {Key}", SerializeKey(job.Request.Key));
            }
        }
    }

    // MARK: - Core get logic

    private async Task<ThumbnailResult> ExecuteGetAsync(
        ThumbnailRequest request,
        (string Udid, string Key, string Format, string Size) cacheKey,
        CancellationToken cancellationToken)
    {
        // Wraps RunGetAsync so that the in-flight entry is removed after success, failure or an
        // exception, and the next request checks the disk again.
        try
        {
            return await RunGetAsync(request, cancellationToken);
        }
        finally
        {
            _inflight.TryRemove(cacheKey, out _);
        }
    }

    /// <summary>
    /// Checks, in order: the cached file, a recent sentinel, a matching decoder, and then decodes
    /// and writes the file; the first check that applies ends the call.
    /// </summary>
    private async Task<ThumbnailResult> RunGetAsync(
        ThumbnailRequest request,
        CancellationToken cancellationToken)
    {
        var key = request.Key;
        // The sentinel path comes from the thumbnail path, so each key, size and format
        // combination has its own failure record.
        var filePath = BuildFilePath(_cacheRoot, request);
        var failPath = GetFailSentinelPath(filePath);

        // Hit path — cached thumbnail file present. Bump mtime if older than the debounce window
        // so disk-cap eviction tracks "recently touched" rather than "recently written" only,
        // while bounding the per-call FS write to at most once per hour per entry.
        if (File.Exists(filePath))
        {
            // A touch that fails is only logged; the hit is still returned, but the file may look
            // older to disk-cap eviction.
            try
            {
                var lastWrite = File.GetLastWriteTimeUtc(filePath);
                if (DateTime.UtcNow - lastWrite > MtimeTouchDebounce)
                    File.SetLastWriteTimeUtc(filePath, DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "ThumbnailService: could not touch mtime on {FilePath}", filePath);
            }

            // A hit returns the cached path without opening or checking the file's contents.
            _diagnostics.RecordHit(key);
            return new ThumbnailResult(ThumbnailStatus.Ready, filePath, null);
        }

        // Negative-cache hit path — a prior decode attempt failed for this key within the
        // sentinel window. Return DecodeFailed immediately without re-running the decoder.
        // After the window expires the sentinel is treated as stale, deleted, and we fall
        // through to retry the decode from scratch.
        if (File.Exists(failPath))
        {
            try
            {
                // Example: a sentinel written 23 hours ago returns DecodeFailed with its stored
                // reason; one written 25 hours ago is deleted, and the code goes on to decode
                // again.
                var lastAttempt = File.GetLastWriteTimeUtc(failPath);
                if (DateTime.UtcNow - lastAttempt < SentinelWindow)
                {
                    _logger.LogDebug(
                        "ThumbnailService: sentinel active for key {Key} (last attempt {AttemptedAt})",
                        SerializeKey(key),
                        lastAttempt);
                    // The reason is the text WriteFailSentinelAsync stored, or null if the file
                    // cannot be read.
                    var reason = await SafeReadAllTextAsync(failPath, cancellationToken);
                    return new ThumbnailResult(ThumbnailStatus.DecodeFailed, null, reason);
                }

                // Window expired — clear so the next decode attempt is clean.
                try { File.Delete(failPath); } catch (Exception ex)
                {
                    _logger.LogDebug(ex, "ThumbnailService: could not delete stale sentinel {FailPath}", failPath);
                }
            }
            catch (Exception ex)
            {
                // If the sentinel's time cannot be read, the code treats it as absent and decodes
                // again.
                _logger.LogDebug(ex, "ThumbnailService: could not stat sentinel {FailPath}", failPath);
            }
        }

        // A miss is counted before a decoder is chosen, so it includes lookups that end with no
        // decoder or a failed decode.
        _diagnostics.RecordMiss(key);

        // Find a decoder
        var decoder = _decoders.FirstOrDefault(d => d.CanHandle(key));
        // This first call returns Unavailable, but the sentinel it writes makes calls within the
        // next 24 hours return DecodeFailed with the same reason from the branch above.
        if (decoder is null)
        {
            _logger.LogDebug("ThumbnailService: no decoder for key {Key}", SerializeKey(key));
            await WriteFailSentinelAsync(failPath, "No decoder available for this attachment type.", cancellationToken);
            _diagnostics.RecordDecodeFailed(key, "No decoder available for this attachment type.");
            return new ThumbnailResult(ThumbnailStatus.Unavailable, null, "No decoder available for this attachment type.");
        }

        // Decode
        var sw = Stopwatch.StartNew();
        byte[]? decoded;
        try
        {
            // The token passed from GetAsync is None, so a decode started there is never cancelled
            // through this token.
            decoded = await decoder.DecodeAsync(request, cancellationToken);
            sw.Stop();
        }
        catch (OperationCanceledException)
        {
            // No sentinel is written on cancellation, so the next request tries again.
            throw; // Let cancellation propagate; don't record as decode failure
        }
        catch (Exception ex)
        {
            sw.Stop();
            _logger.LogError(ex, "ThumbnailService: decoder threw for key {Key}", SerializeKey(key));
            // A decoder exception is stored as a fixed message, and the exception detail goes only
            // to the error log.
            await WriteFailSentinelAsync(failPath, "Decoder threw an unexpected exception.", cancellationToken);
            _diagnostics.RecordDecodeFailed(key, "Decoder threw an unexpected exception.");
            return new ThumbnailResult(ThumbnailStatus.DecodeFailed, null, "Decoder threw an unexpected exception.");
        }

        // A null result means failure, but an empty array is not null and is written to the cache
        // as a zero-byte thumbnail.
        if (decoded is null)
        {
            await WriteFailSentinelAsync(failPath, "Decoder returned no bytes.", cancellationToken);
            _diagnostics.RecordDecodeFailed(key, "Decoder returned no bytes.");
            return new ThumbnailResult(ThumbnailStatus.DecodeFailed, null, "Decoder returned no bytes.");
        }

        // Duration is recorded only for decodes that produced bytes.
        _diagnostics.RecordDecodeDuration(key, sw.Elapsed);

        // Write to cache
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        // If this write throws, the exception reaches every caller awaiting the shared task, and
        // no sentinel is written.
        await File.WriteAllBytesAsync(filePath, decoded, cancellationToken);

        _logger.LogDebug("ThumbnailService: generated thumbnail for key {Key} → {FilePath}", SerializeKey(key), filePath);

        return new ThumbnailResult(ThumbnailStatus.Ready, filePath, null);
    }

    /// <summary>
    /// Lazily yields thumbnail files under the root, skipping sentinels and paths that cannot
    /// become a FileInfo.
    /// </summary>
    private static IEnumerable<FileInfo> EnumerateBytesFiles(string cacheRoot)
    {
        if (!Directory.Exists(cacheRoot))
            yield break;

        foreach (var path in Directory.EnumerateFiles(cacheRoot, "*", SearchOption.AllDirectories))
        {
            // Failure sentinels share the cache directory but are not real thumbnails;
            // exclude them from accounting and eviction. They're cleared on startup and by a wipe.
            if (IsFailSentinel(path))
                continue;

            FileInfo fi;
            try { fi = new FileInfo(path); }
            catch { continue; }

            yield return fi;
        }
    }

    /// <summary>
    /// An unreadable length counts as zero, so that file neither adds to usage nor reduces it when
    /// deleted.
    /// </summary>
    private static long SafeLength(FileInfo fi)
    {
        try { return fi.Length; }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// DateTime.MinValue sorts first, so a file whose time cannot be read is the first one evicted.
    /// </summary>
    private static DateTime SafeLastWriteTimeUtc(FileInfo fi)
    {
        try { return fi.LastWriteTimeUtc; }
        catch
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Any read failure gives null, which is returned as the reason in a DecodeFailed result.
    /// </summary>
    private static async Task<string?> SafeReadAllTextAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            return await File.ReadAllTextAsync(path, cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writing over an existing sentinel resets its modification time, so the 24-hour window starts
    /// again from this failure.
    /// </summary>
    private static async Task WriteFailSentinelAsync(string failPath, string reason, CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(failPath)!);
            await File.WriteAllTextAsync(failPath, reason, cancellationToken);
        }
        catch
        {
            // Sentinel writing is best-effort. If the filesystem refuses (permissions,
            // disk full, etc.) the request continues to report DecodeFailed without the
            // negative-cache benefit. The caller's diagnostics still record the failure.
        }
    }

    // MARK: - Cache key helpers

    private static (string Udid, string Key, string Format, string Size) BuildCacheKey(ThumbnailRequest request) =>
        (request.Udid, SerializeKey(request.Key), request.Format.ToString(), SerializeSize(request.Size));

    /// <summary>
    /// Example: an Attachment with id abc becomes "attachment:abc". A glyph becomes the lowercase
    /// hex of its UTF-8 bytes, so "A" becomes "reactionglyph:41". An unknown key type throws.
    /// </summary>
    internal static string SerializeKey(ThumbnailKey key) => key switch
    {
        ThumbnailKey.Attachment a => $"attachment:{a.AttachmentId}",
        ThumbnailKey.GenmojiAttachment g => $"genmoji:{g.AttachmentId}",
        ThumbnailKey.ReactionGlyph r => $"reactionglyph:{Convert.ToHexString(Encoding.UTF8.GetBytes(r.Glyph)).ToLowerInvariant()}",
        ThumbnailKey.Video v => $"video:{v.AttachmentId}",
        ThumbnailKey.LinkPreview l => $"linkpreview:{l.MessageId}",
        ThumbnailKey.BalloonImage b => $"balloon:{b.MessageGuid}:{b.BundleId}",
        ThumbnailKey.VCardPhoto v => $"vcardphoto:{v.AttachmentId}",
        ThumbnailKey.AvatarPhoto ap => $"avatarphoto:{ap.ContactId}",
        _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Unknown ThumbnailKey type")
    };

    /// <summary>
    /// A missing dimension becomes 0; example: MaxWidth 256 with no MaxHeight gives "256x0".
    /// </summary>
    internal static string SerializeSize(ThumbnailSize size) =>
        $"{size.MaxWidth ?? 0}x{size.MaxHeight ?? 0}";

    internal static string BuildFilePath(string cacheRoot, ThumbnailRequest request)
    {
        // Any format other than Jpeg and Png uses the jpg extension.
        var ext = request.Format switch
        {
            ThumbnailFormat.Jpeg => "jpg",
            ThumbnailFormat.Png => "png",
            _ => "jpg"
        };

        var sizeSegment = SerializeSize(request.Size);

        // Glyph and balloon thumbnails go under _shared for all devices, and every other kind goes
        // under the udid. Example: root/U/video/abc-256x256.jpg.
        return request.Key switch
        {
            ThumbnailKey.Attachment a =>
                Path.Combine(cacheRoot, request.Udid, "attachment", $"{a.AttachmentId}-{sizeSegment}.{ext}"),

            ThumbnailKey.GenmojiAttachment g =>
                Path.Combine(cacheRoot, request.Udid, "genmoji", $"{g.AttachmentId}-{sizeSegment}.{ext}"),

            ThumbnailKey.ReactionGlyph r =>
                Path.Combine(cacheRoot, "_shared", "reaction-glyph", $"{Convert.ToHexString(Encoding.UTF8.GetBytes(r.Glyph)).ToLowerInvariant()}-{sizeSegment}.{ext}"),

            ThumbnailKey.Video v =>
                Path.Combine(cacheRoot, request.Udid, "video", $"{v.AttachmentId}-{sizeSegment}.{ext}"),

            ThumbnailKey.LinkPreview l =>
                Path.Combine(cacheRoot, request.Udid, "linkpreview", $"{l.MessageId}-{sizeSegment}.{ext}"),

            ThumbnailKey.BalloonImage b =>
                Path.Combine(cacheRoot, "_shared", "balloon", $"{b.MessageGuid}-{SanitizePathSegment(b.BundleId)}-{sizeSegment}.{ext}"),

            ThumbnailKey.VCardPhoto v =>
                Path.Combine(cacheRoot, request.Udid, "vcardphoto", $"{v.AttachmentId}-{sizeSegment}.{ext}"),

            ThumbnailKey.AvatarPhoto ap =>
                Path.Combine(cacheRoot, request.Udid, "avatarphoto", $"{ap.ContactId}-{sizeSegment}.{ext}"),

            _ => throw new ArgumentOutOfRangeException(nameof(request.Key), "Unknown ThumbnailKey type")
        };
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_' and keeps the length;
    /// example: "a/b" becomes "a_b".
    /// </summary>
    private static string SanitizePathSegment(string segment)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = segment.ToCharArray();

        for (var i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalid, chars[i]) >= 0)
                chars[i] = '_';
        }

        return new string(chars);
    }

    internal static string GetCacheRoot(StorageConfiguration config)
    {
        // A null, empty or whitespace setting falls back to the default thumbnail-cache data path.
        if (string.IsNullOrWhiteSpace(config.Thumbnails))
            return WeltaVioPaths.DataFile("thumbnail-cache");

        return config.Thumbnails;
    }
}
