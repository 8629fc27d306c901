using Microsoft.Extensions.Logging;
using WeltaVio.Core.Rendering;

namespace WeltaVio.Service.Thumbnails.Decoders
{
    /// <summary>
    /// Resolves <see cref="ThumbnailKey.ReactionGlyph"/> keys by rasterizing
    /// the grapheme cluster directly. The thumbnail pipeline already has the
    /// glyph in the key, so there's nothing to look up — the decoder just
    /// hands it to <see cref="EmojiPngRasterizer"/> and lets the encoder wrap
    /// the resulting PNG bytes.
    /// </summary>
    internal sealed class EmojiGlyphDecoder : IThumbnailDecoder
    {
        private readonly ILogger<EmojiGlyphDecoder> _logger;

        public EmojiGlyphDecoder(ILogger<EmojiGlyphDecoder> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Glyph keys carry their content, so no scope or repository is needed.
        /// </summary>
        public bool CanHandle(ThumbnailKey key) => key is ThumbnailKey.ReactionGlyph;

        public Task<byte[]?> DecodeAsync(ThumbnailRequest request, CancellationToken cancellationToken)
        {
            if (request.Key is not ThumbnailKey.ReactionGlyph glyphKey)
            {
                // The method is synchronous, so results are wrapped in completed tasks.
                return Task.FromResult<byte[]?>(null);
            }

            try
            {
                // The cell defaults to 400 px when no height is given; MaxWidth, Format and the
                // crop settings are not used.
                int cell = request.Size.MaxHeight ?? 400;
                byte[] png = EmojiPngRasterizer.Rasterize(glyphKey.Glyph, cell);
                return Task.FromResult<byte[]?>(png);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "EmojiGlyphDecoder: rasterize failed for glyph {Glyph}",
                    glyphKey.Glyph);
                return Task.FromResult<byte[]?>(null);
            }
        }
    }
}
