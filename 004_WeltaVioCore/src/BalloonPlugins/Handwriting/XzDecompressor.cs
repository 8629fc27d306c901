using System;
using System.IO;
using SharpCompress.Compressors.Xz;

namespace WeltaVio.Core.BalloonPlugins.Handwriting;

/// <summary>
/// Thin wrapper over the SharpCompress XZ stream decompressor, used by the
/// handwriting decoder.
/// </summary>
internal static class XzDecompressor
{
    /// <summary>
    /// Expands one XZ-compressed strokes blob into its original byte stream.
    /// expectedSize is the payload's original size field.
    /// Throws InvalidDataException on malformed or oversize input so callers
    /// preserve nothing rather than partial output.
    /// </summary>
    public static byte[] Decompress(ReadOnlySpan<byte> compressed, int expectedSize)
    {
        if (expectedSize <= 0)
        {
            throw new InvalidDataException($"XZ expected size {expectedSize} is not positive.");
        }

        // Checked before allocating so a claimed size cannot reserve more than the ceiling for the
        // output buffer.
        if (expectedSize > MaxDecompressedBytes)
        {
            throw new InvalidDataException(
                $"XZ expected size {expectedSize} exceeds maximum allowed {MaxDecompressedBytes}.");
        }

        try
        {
            using var input = new MemoryStream(compressed.ToArray(), writable: false);
            using var xz = new XZStream(input);
            using var output = new MemoryStream(expectedSize);
            byte[] buffer = new byte[CopyBufferSize];
            long total = 0;
            int read;
            // Output is counted per chunk so expansion stops as soon as it passes the expected
            // size, instead of inflating a whole oversize stream first.
            while ((read = xz.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                if (total > expectedSize)
                {
                    throw new InvalidDataException(
                        $"XZ decompressed output exceeds expected size {expectedSize}.");
                }

                // Cannot trigger after the expected-size check already passed, since expectedSize
                // is itself no more than the ceiling.
                if (total > MaxDecompressedBytes)
                {
                    throw new InvalidDataException(
                        $"XZ decompressed output exceeds maximum allowed {MaxDecompressedBytes}.");
                }

                output.Write(buffer, 0, read);
            }

            byte[] result = output.ToArray();
            // A short stream is also an error, so the strokes unpacker only ever sees exactly the
            // declared length.
            if (result.Length != expectedSize)
            {
                throw new InvalidDataException(
                    $"XZ decompressed length {result.Length} does not match expected length {expectedSize}.");
            }

            return result;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("XZ decompression failed.", ex);
        }
    }

    // Hard ceiling on a decompressed strokes blob (defense against
    // decompression-bomb payloads).
    private const int MaxDecompressedBytes = 256 * 1024 * 1024;
    /// <summary>
    /// Copy chunk size; it also sets how far past expectedSize a single read can reach before the
    /// check fires, at most 8192 bytes.
    /// </summary>
    private const int CopyBufferSize = 8192;
}
