using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace WeltaVio.Core.BalloonPlugins.Handwriting;

/// <summary>
/// Decodes the handwriting protobuf payload received on the BalloonPlugins
/// channel.
///
/// Top level: field 2 = id (sfixed64), field 3 = metadata (UTF-8 string),
/// field 4 = body (length-delimited submessage).
/// Body: field 3 = frame, field 4 = stroke count, field 5 = compression type,
/// field 6 = original size, field 8 = stroke data. Compression type 1 is the
/// raw stroke pack, 4 is XZ-compressed and expanded before unpacking.
///
/// Stroke pack: per stroke [u16le point_count] followed by point_count 8-byte
/// points [x, y, size, unused], each value a u16le XOR 0x8000 read as a signed
/// 16-bit value. Everything is bounds-checked and never throws on malformed
/// input.
/// </summary>
public static class HandwritingDecoder
{
    // Compression types of the strokes blob.
    private const int CompressionNone = 1;
    private const int CompressionXz = 4;

    /// <summary>
    /// Decodes one handwriting payload. Returns false (and leaves
    /// <paramref name="decoded"/> null) on any malformed or unsupported input.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> payload, out HandwritingDecoded? decoded)
    {
        decoded = null;
        if (payload.IsEmpty)
        {
            return false;
        }

        // Exceptions from the reader, UTF-8 decoding or XZ expansion all end here, so callers only
        // ever see false with a null result.
        try
        {
            return TryDecodeCore(payload, out decoded);
        }
        catch (Exception)
        {
            decoded = null;
            return false;
        }
    }

    private static bool TryDecodeCore(ReadOnlySpan<byte> payload, out HandwritingDecoded? decoded)
    {
        decoded = null;

        // --- top level (2: id, 3: metadata, 4: body) -----------------------
        long id = 0;
        string metadata = string.Empty;
        ReadOnlySpan<byte> body = default;
        bool hasBody = false;

        // Fields are matched on number and wire type together; a known number arriving with
        // another wire type is skipped rather than misread, and a repeated field keeps its last
        // value.
        var top = new Protobuf.ProtoReader(payload);
        while (top.TryReadTag(out int field, out Protobuf.WireType wire))
        {
            switch (field)
            {
                case 2 when wire == Protobuf.WireType.Fixed64:
                    id = top.ReadSFixed64();
                    break;
                case 3 when wire == Protobuf.WireType.LengthDelimited:
                    metadata = Encoding.UTF8.GetString(top.ReadLengthDelimited());
                    break;
                case 4 when wire == Protobuf.WireType.LengthDelimited:
                    body = top.ReadLengthDelimited();
                    hasBody = true;
                    break;
                default:
                    top.SkipField(wire);
                    break;
            }
        }

        // A body present but zero-length is treated the same as no body, since the frame is
        // required below.
        if (!hasBody || body.IsEmpty)
        {
            return false;
        }

        // --- body (3: frame, 4: count, 5: compression, 6: size, 8: data) ---
        HandwritingFrame? frame = null;
        long strokesCount = 0;
        // Defaults to the raw pack, so a body without field 5 is read as uncompressed.
        int compressType = CompressionNone;
        long originalSize = 0;
        ReadOnlySpan<byte> strokesData = default;
        bool haveStrokes = false;

        var bodyReader = new Protobuf.ProtoReader(body);
        while (bodyReader.TryReadTag(out int field, out Protobuf.WireType wire))
        {
            switch (field)
            {
                case 3 when wire == Protobuf.WireType.LengthDelimited:
                    frame = ParseFrame(bodyReader.ReadLengthDelimited());
                    break;
                case 4 when wire == Protobuf.WireType.Varint:
                    strokesCount = (long)bodyReader.ReadVarint();
                    break;
                case 5 when wire == Protobuf.WireType.Varint:
                    compressType = (int)bodyReader.ReadVarint();
                    break;
                case 6 when wire == Protobuf.WireType.Varint:
                    originalSize = (long)bodyReader.ReadVarint();
                    break;
                case 8 when wire == Protobuf.WireType.LengthDelimited:
                    strokesData = bodyReader.ReadLengthDelimited();
                    haveStrokes = true;
                    break;
                default:
                    bodyReader.SkipField(wire);
                    break;
            }
        }

        if (frame == null)
        {
            return false;
        }

        // Frame-only message: no strokes to decode.
        if (!haveStrokes || strokesCount < 0)
        {
            return false;
        }

        // --- expand strokes blob -------------------------------------------
        byte[] expanded;
        switch (compressType)
        {
            case CompressionNone:
                expanded = strokesData.ToArray();
                break;
            case CompressionXz:
                // The XZ path needs a positive original size; the decompressor uses it both as the
                // exact expected length and as the output buffer capacity.
                if (originalSize <= 0)
                {
                    return false;
                }

                // A size above int.MaxValue wraps in this cast and is then refused by the
                // decompressor's own checks, which throw into the outer catch.
                expanded = XzDecompressor.Decompress(strokesData, (int)originalSize);
                break;
            default:
                return false; // unknown compress type: preserve nothing
        }

        // --- unpack the XOR stroke pack ------------------------------------
        if (strokesCount > int.MaxValue)
        {
            return false;
        }

        IReadOnlyList<HandwritingStroke>? strokes = UnpackStrokes(expanded, (int)strokesCount);
        if (strokes == null)
        {
            return false;
        }

        decoded = new HandwritingDecoded(id, metadata, frame, strokes);
        return true;
    }

    private static HandwritingFrame? ParseFrame(ReadOnlySpan<byte> bytes)
    {
        // f1=origin, f2=aspectRatio, f3=width, f4=height, each stored through
        // the same 0x8000 XOR as stroke values.
        if (bytes.Length < 8)
        {
            return null;
        }

        // XOR 0x8000 then the short cast maps the stored unsigned value to signed: 0x8000 gives 0,
        // 0x0000 gives -32768, 0xFFFF gives 32767.
        int origin = (short)(BinaryPrimitives.ReadUInt16LittleEndian(bytes) ^ 0x8000);
        int aspect = (short)(BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(2)) ^ 0x8000);
        int width = (short)(BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(4)) ^ 0x8000);
        int height = (short)(BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(6)) ^ 0x8000);
        return new HandwritingFrame(origin, aspect, width, height);
    }

    private static IReadOnlyList<HandwritingStroke>? UnpackStrokes(ReadOnlySpan<byte> data, int strokesCount)
    {
        // A zero count succeeds with no strokes even when data is empty or has trailing bytes.
        if (strokesCount == 0)
        {
            return Array.Empty<HandwritingStroke>();
        }

        // Every stroke carries at least its 2-byte point count.
        if (strokesCount < 0 || strokesCount > data.Length / 2)
        {
            return null;
        }

        var strokes = new List<HandwritingStroke>(strokesCount);
        int offset = 0;
        for (int s = 0; s < strokesCount; s++)
        {
            if (offset + 2 > data.Length)
            {
                return null;
            }

            int pointCount = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset));
            offset += 2;

            // pointCount is at most 65535, so needed stays below 524,288 and the sum cannot
            // overflow int.
            int needed = pointCount * 8;
            if (offset + needed > data.Length)
            {
                return null;
            }

            var points = new HandwritingPoint[pointCount];
            for (int p = 0; p < pointCount; p++)
            {
                // Each point is 8 bytes; only the first three values are read and the fourth 2
                // bytes are skipped by the offset step.
                int x = (short)(BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset)) ^ 0x8000);
                int y = (short)(BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset + 2)) ^ 0x8000);
                int size = (short)(BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset + 4)) ^ 0x8000);
                offset += 8;
                points[p] = new HandwritingPoint(x, y, size);
            }

            strokes.Add(new HandwritingStroke(points));
        }

        // Bytes left after the last stroke are ignored rather than rejected.
        return strokes;
    }
}
