using System.Buffers.Binary;
using System.Text;
using WeltaVio.Core.Enums;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// Tells whether an attachment is (part of) a Live Photo from the QuickTime movie half: the movie
/// itself for a video attachment, or a movie with the same name beside an image. The movie's
/// metadata keys say whether it is a Live Photo (content identifier), whether it was captured
/// automatically and whether it carries a vitality score. The files hold no Loop/Bounce choice,
/// so the variation stays None.
/// </summary>
public static class LivePhotoClassifier
{
    public readonly record struct LivePhotoMarkers(bool IsLivePhoto, bool IsLivePhotoAuto, bool HasVitality, LivePhotoVariation Variation);

    private const string ContentIdentifierKey = "com.apple.quicktime.content.identifier";
    private const string AutoKey = "com.apple.quicktime.live-photo.auto";
    private const string VitalityKey = "com.apple.quicktime.live-photo.vitality-score";

    public static LivePhotoMarkers Classify(AttachmentType attachmentType, string? filePath)
    {
        try
        {
            var movie = attachmentType switch
            {
                AttachmentType.Video => filePath,
                AttachmentType.Image => CompanionMovie(filePath),
                _ => null,
            };
            if (movie is null || !File.Exists(movie))
            {
                return default;
            }

            var metadata = ReadMetadata(movie);
            if (!metadata.ContainsKey(ContentIdentifierKey))
            {
                return default;
            }

            bool auto = metadata.TryGetValue(AutoKey, out var autoValue) && autoValue is not (null or "0" or "");
            return new LivePhotoMarkers(true, auto, metadata.ContainsKey(VitalityKey), LivePhotoVariation.None);
        }
        catch (IOException)
        {
            return default;
        }
        catch (UnauthorizedAccessException)
        {
            return default;
        }
    }

    private static string? CompanionMovie(string? imagePath)
    {
        if (string.IsNullOrEmpty(imagePath)) return null;
        var directory = Path.GetDirectoryName(imagePath);
        if (directory is null || !Directory.Exists(directory)) return null;
        var stem = Path.GetFileNameWithoutExtension(imagePath);
        return Directory.EnumerateFiles(directory, stem + ".*")
            .FirstOrDefault(f => string.Equals(Path.GetExtension(f), ".mov", StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetFileNameWithoutExtension(f), stem, StringComparison.Ordinal));
    }

    /// <summary>Reads moov/meta keys + ilst into key → value text (numbers as invariant text).</summary>
    internal static Dictionary<string, string?> ReadMetadata(string moviePath)
    {
        var result = new Dictionary<string, string?>(StringComparer.Ordinal);
        using var stream = File.OpenRead(moviePath);
        var moov = FindChild(stream, 0, stream.Length, "moov");
        if (moov is null) return result;
        var meta = FindChild(stream, moov.Value.Start, moov.Value.End, "meta");
        if (meta is null) return result;

        // QuickTime's meta holds atoms straight away; the ISO form puts 4 bytes of version/flags first.
        long metaStart = meta.Value.Start;
        if (ReadAt(stream, metaStart + 4, 4) is { } firstType && Encoding.ASCII.GetString(firstType) != "hdlr")
        {
            metaStart += 4;
        }

        var keys = FindChild(stream, metaStart, meta.Value.End, "keys");
        var ilst = FindChild(stream, metaStart, meta.Value.End, "ilst");
        if (keys is null || ilst is null) return result;

        var names = new List<string>();
        var header = ReadAt(stream, keys.Value.Start, 8);
        if (header is null) return result;
        long position = keys.Value.Start + 8;
        for (uint i = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4)); i > 0 && position + 8 <= keys.Value.End; i--)
        {
            var entry = ReadAt(stream, position, 8);
            if (entry is null) break;
            int size = (int)BinaryPrimitives.ReadUInt32BigEndian(entry);
            if (size < 8) break;
            names.Add(Encoding.UTF8.GetString(ReadAt(stream, position + 8, size - 8) ?? []));
            position += size;
        }

        position = ilst.Value.Start;
        while (position + 8 <= ilst.Value.End)
        {
            var item = ReadAt(stream, position, 8);
            if (item is null) break;
            long size = BinaryPrimitives.ReadUInt32BigEndian(item);
            if (size < 8) break;
            int index = (int)BinaryPrimitives.ReadUInt32BigEndian(item.AsSpan(4));
            if (index >= 1 && index <= names.Count)
            {
                var data = FindChild(stream, position + 8, position + size, "data");
                result[names[index - 1]] = data is null ? null : DecodeValue(ReadAt(stream, data.Value.Start, (int)(data.Value.End - data.Value.Start)));
            }

            position += size;
        }

        return result;
    }

    private static string? DecodeValue(byte[]? data)
    {
        if (data is null || data.Length < 8) return null;
        int type = (int)(BinaryPrimitives.ReadUInt32BigEndian(data) & 0xFFFFFF);
        var value = data.AsSpan(8);
        return type switch
        {
            1 => Encoding.UTF8.GetString(value),
            23 when value.Length == 4 => BinaryPrimitives.ReadSingleBigEndian(value).ToString(System.Globalization.CultureInfo.InvariantCulture),
            24 when value.Length == 8 => BinaryPrimitives.ReadDoubleBigEndian(value).ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => value.Length switch
            {
                1 => ((sbyte)value[0]).ToString(System.Globalization.CultureInfo.InvariantCulture),
                2 => BinaryPrimitives.ReadInt16BigEndian(value).ToString(System.Globalization.CultureInfo.InvariantCulture),
                4 => BinaryPrimitives.ReadInt32BigEndian(value).ToString(System.Globalization.CultureInfo.InvariantCulture),
                8 => BinaryPrimitives.ReadInt64BigEndian(value).ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => Convert.ToHexString(value),
            },
        };
    }

    /// <summary>Finds the first atom of <paramref name="type"/> between start and end; returns its payload range.</summary>
    private static (long Start, long End)? FindChild(Stream stream, long start, long end, string type)
    {
        long position = start;
        while (position + 8 <= end)
        {
            var header = ReadAt(stream, position, 8);
            if (header is null) return null;
            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            int headerLength = 8;
            if (size == 1)
            {
                var large = ReadAt(stream, position + 8, 8);
                if (large is null) return null;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(large);
                headerLength = 16;
            }
            else if (size == 0)
            {
                size = end - position;
            }

            if (size < headerLength || position + size > end) return null;
            if (Encoding.ASCII.GetString(header, 4, 4) == type)
            {
                return (position + headerLength, position + size);
            }

            position += size;
        }

        return null;
    }

    private static byte[]? ReadAt(Stream stream, long position, int count)
    {
        if (count < 0 || position + count > stream.Length) return null;
        var buffer = new byte[count];
        stream.Position = position;
        stream.ReadExactly(buffer);
        return buffer;
    }
}
