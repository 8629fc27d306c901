/*
 * Encoding formats a thumbnail can be produced in: JPEG or PNG.
 */
namespace WeltaVio.Service.Thumbnails;

public enum ThumbnailFormat
{
    Jpeg,
    Png
}
