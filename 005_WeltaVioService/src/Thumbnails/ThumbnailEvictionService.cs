/*
 * Hosted background service that periodically has the thumbnail service trim its disk cache to the
 * configured byte cap. It runs one sweep at startup, then one per timer tick until the host stops,
 * and each sweep is a single EvictAsync call with an EnforceDiskCap policy.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Models;
using WeltaVio.Service.Thumbnails;

namespace WeltaVio.Service.Thumbnails;

internal sealed class ThumbnailEvictionService(
    IThumbnailService thumbnailService,
    StorageConfiguration storageConfig,
    ILogger<ThumbnailEvictionService> logger) : BackgroundService
{
    // How often to enforce the thumbnail cache disk cap.
    private static readonly TimeSpan SweepInterval = TimeSpan.FromMinutes(30);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The cap is copied once, so later changes to the configured value are not seen by this
        // loop.
        long cap = storageConfig.ThumbnailCacheMaxBytes;

        // Initial sweep on startup
        await RunSweepAsync(cap, stoppingToken).ConfigureAwait(false);

        using PeriodicTimer timer = new(SweepInterval);

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // On shutdown this wait throws OperationCanceledException, which ends the loop
                // through the catch below.
                await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false);
                await RunSweepAsync(cap, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { } // Graceful shutdown
    }

    private async Task RunSweepAsync(long maxBytes, CancellationToken cancellationToken)
    {
        // Failures are logged rather than rethrown, so one failed sweep does not end the service
        // loop.
        try
        {
            // Integer division floors to whole MiB, so a cap below 1 MiB logs as 0.
            logger.LogDebug("ThumbnailEvictionService: starting disk cap sweep (cap={CapMb} MB)", maxBytes / (1024 * 1024));
            await thumbnailService.EvictAsync(new EvictionPolicy.EnforceDiskCap(maxBytes), cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            logger.LogError(ex, "ThumbnailEvictionService: unhandled error during sweep");
        }
    }
}
