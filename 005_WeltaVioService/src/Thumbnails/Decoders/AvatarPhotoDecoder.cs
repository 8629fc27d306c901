using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WeltaVio.Service.Interfaces;
using WeltaVio.Service.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;               
using SixLabors.ImageSharp.Processing;

namespace WeltaVio.Service.Thumbnails.Decoders
{
    /// <summary>
    /// Resolves <see cref="ThumbnailKey.AvatarPhoto"/> keys to an in-memory
    /// JPEG fetched from the device's address book. The address book stores
    /// the bytes inline (<c>ZABCDRECORD.ZTHUMBNAILIMAGEDATA</c>); this decoder
    /// pulls them by contact ROWID, center-crops to a square, and re-encodes
    /// at <see cref="TargetSize"/>.
    /// </summary>
    /// <remarks>
    /// Returns <c>null</c> when the contact is missing or its PhotoData is
    /// empty — the caller treats that as a definitive "no avatar" response.
    /// Decode failures (corrupt JPEG, etc.) also collapse to <c>null</c> with
    /// a warning so a single bad row can't break a chat-thread avatar lookup.
    /// </remarks>
    internal sealed class AvatarPhotoDecoder : IThumbnailDecoder
    {
        /// <summary>Final output edge length, in pixels. 200×200 covers both realistic in-list avatars and chat-bubble context-menu previews without burning storage on every contact's full resolution photo.</summary>
        private const int TargetSize = 200;

        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<AvatarPhotoDecoder> _logger;

        public AvatarPhotoDecoder(IServiceScopeFactory scopeFactory, ILogger<AvatarPhotoDecoder> logger)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
        }

        /// <summary>
        /// Only AvatarPhoto keys are claimed, so avatars never reach the generic attachment path.
        /// </summary>
        public bool CanHandle(ThumbnailKey key) => key is ThumbnailKey.AvatarPhoto;

        public async Task<byte[]?> DecodeAsync(ThumbnailRequest request, CancellationToken cancellationToken)
        {
            if (request.Key is not ThumbnailKey.AvatarPhoto avatarKey)
            {
                return null;
            }

            byte[]? photoBytes;
            // The scope only lives for the repository read, so the image work below holds no DI
            // scope or database connection.
            await using (AsyncServiceScope scope = _scopeFactory.CreateAsyncScope())
            {
                // Seeding has to happen before the repository is resolved, otherwise the
                // device-context lookup throws.
                DecoderScopeContext.Seed(scope, request.Udid);

                IContactRepository contactRepo = scope.ServiceProvider.GetRequiredService<IContactRepository>();
                Contact? contact = await contactRepo.GetByIdAsync(avatarKey.ContactId).ConfigureAwait(false);
                photoBytes = contact?.PhotoData;
            }

            // A missing contact and an empty photo both give null with only a debug log, because
            // that is a normal "no avatar" result.
            if (photoBytes is null || photoBytes.Length == 0)
            {
                _logger.LogDebug("AvatarPhotoDecoder: no photo for contact {ContactId}", avatarKey.ContactId);
                return null;
            }

            try
            {
                using Image image = Image.Load(photoBytes);

                // Center-crop to a square before resizing so non-square source
                // photos (the common case for Apple Contacts thumbnails — they
                // ship at varying aspect ratios) come out without squashing
                // the face. Pad-to-square would also work but produces visible
                // letterbox bars on a circular UI render.
                int size = Math.Min(image.Width, image.Height);
                // An integer midpoint offset centres the crop, e.g. 300×400 becomes a 300 square
                // at (0,50), which is then resized to 200×200.
                image.Mutate(ctx => ctx
                    .Crop(new SixLabors.ImageSharp.Rectangle(
                        (image.Width - size) / 2,
                        (image.Height - size) / 2,
                        size,
                        size))
                    .Resize(TargetSize, TargetSize));

                // The output is always JPEG at 200×200; request.Size and request.Format are not
                // read.
                await using MemoryStream ms = new();
                // Always JPEG, regardless of the requested thumbnail format.
                JpegEncoder encoder = new()
                {
                    // ~85 keeps file sizes small (~3-8 KB per avatar) while
                    // producing crisp 200×200 faces. Higher than that produces
                    // visible banding on smooth gradients (skin tone in
                    // particular).
                    Quality = 85,
                };
                await image.SaveAsJpegAsync(ms, encoder, cancellationToken).ConfigureAwait(false);
                return ms.ToArray();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it is not logged and hidden as a null "no avatar"
                // result.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AvatarPhotoDecoder: decode failed for {ContactId}", avatarKey.ContactId);
                return null;
            }
        }
    }
}
