using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.BalloonPlugins.Rendering;
using WeltaVio.Service.Interfaces;

namespace WeltaVio.Service.Thumbnails.Decoders
{
    /// <summary>
    /// Resolves <see cref="ThumbnailKey.BalloonImage"/> keys by loading the
    /// message's <c>PayloadData</c> blob and dispatching to
    /// <see cref="IBalloonImageRenderer"/>. The renderer handles the per-bundle
    /// logic (which transient property to pull, how to decode the binary
    /// plist) and returns <c>null</c> when no image is available — that
    /// nullable maps cleanly onto "404, no image" at the controller.
    /// </summary>
    /// <remarks>
    /// Sits at <see cref="ThumbnailPipeline.PriorityBalloonImage"/> in the
    /// chain. Because keys are unique to (message-guid, bundle) pairs, this
    /// decoder never overlaps with attachment, emoji, or contact decoders.
    /// </remarks>
    internal sealed class BalloonImageDecoder : IThumbnailDecoder
    {
        private readonly IBalloonImageRenderer _renderer;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<BalloonImageDecoder> _logger;

        public BalloonImageDecoder(
            IBalloonImageRenderer renderer,
            IServiceScopeFactory scopeFactory,
            ILogger<BalloonImageDecoder> logger)
        {
            _renderer = renderer;
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        /// <summary>
        /// Only BalloonImage keys are claimed here, so routing never depends on priority order.
        /// </summary>
        public bool CanHandle(ThumbnailKey key) => key is ThumbnailKey.BalloonImage;

        public async Task<byte[]?> DecodeAsync(ThumbnailRequest request, CancellationToken cancellationToken)
        {
            if (request.Key is not ThumbnailKey.BalloonImage balloonKey)
            {
                return null;
            }

            byte[]? payload;
            // The payload is copied out inside the scope, and rendering runs after the scope is
            // disposed.
            await using (AsyncServiceScope scope = _scopeFactory.CreateAsyncScope())
            {
                DecoderScopeContext.Seed(scope, request.Udid);

                IMessageRepository messageRepo = scope.ServiceProvider.GetRequiredService<IMessageRepository>();
                var message = await messageRepo.GetByGuidAsync(balloonKey.MessageGuid).ConfigureAwait(false);
                // A missing message, a null payload and an empty payload all mean "no image" and
                // return null from inside the scope.
                if (message?.PayloadData is null || message.PayloadData.Length == 0)
                {
                    _logger.LogDebug(
                        "BalloonImageDecoder: no payload for message {MessageGuid}",
                        balloonKey.MessageGuid);
                    return null;
                }

                payload = message.PayloadData;
            }

            try
            {
                // Rendering is synchronous and the token is never passed in, so cancellation
                // cannot interrupt it once it has started.
                return _renderer.Render(balloonKey.BundleId, payload);
            }
            catch (OperationCanceledException)
            {
                // OperationCanceledException is rethrown, while any other renderer failure is
                // logged and turned into null.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "BalloonImageDecoder: render failed for {MessageGuid}/{BundleId}",
                    balloonKey.MessageGuid, balloonKey.BundleId);
                return null;
            }
        }
    }
}
