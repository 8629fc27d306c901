/*
 * Requested thumbnail bounds and shape; decoders default a null MaxHeight.
 */
namespace WeltaVio.Service.Thumbnails
{
    public sealed record ThumbnailSize(
        int? MaxWidth,
        int? MaxHeight,
        bool CircleCrop = false,
        float? CornerRadius = null);
}
