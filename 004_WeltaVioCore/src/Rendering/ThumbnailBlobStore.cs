using System.IO;

namespace WeltaVio.Core.Rendering;

/// <summary>
/// Reads a thumbnail's bytes from disk, returning null when the path is
/// empty, the file does not exist, or it cannot be read.
/// </summary>
internal static class ThumbnailBlobStore
{
    public static byte[]? Load(string? filePath)
    {
        // Null and empty paths return null before the file system is touched.
        if (string.IsNullOrEmpty(filePath))
        {
            return null;
        }

        try
        {
            return File.Exists(filePath) ? File.ReadAllBytes(filePath) : null;
        }
        catch
        {
            // Any failure while reading, including a file that disappears after the existence
            // check, turns into null rather than an exception.
            return null;
        }
    }
}
