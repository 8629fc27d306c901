/*
 * Turns a received digital touch protobuf message into a DigitalTouchDecoded record. TryDecode
 * rejects an empty payload and turns any exception thrown during parsing into a false result, so
 * callers see either true with a record or false with null. TryDecodeCore reads the outer message
 * for the kind, the inner touch blob and the id. It maps the kind through IsKnownKind, then hands
 * the blob to one per-kind decoder, which parses it again with its own ProtoReader. Every span a
 * result keeps is copied into an array, so the returned record never refers to the caller's
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WeltaVio.Core.BalloonPlugins.DigitalTouch.Variants;
using WeltaVio.Core.BalloonPlugins.Protobuf;

namespace WeltaVio.Core.BalloonPlugins.DigitalTouch;

/// <summary>
/// Decodes the digital touch protobuf payload received on the BalloonPlugins
/// channel, dispatching the inner touch blob on its kind.
/// </summary>
public static class DigitalTouchDecoder
{
    /// <summary>
    /// The catch covers the reader, every variant decoder and the UTF-8 id decode, so malformed
    /// input of any shape ends here as false rather than as an exception for the caller.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> payload, out DigitalTouchDecoded? decoded)
    {
        decoded = null;
        if (payload.IsEmpty)
        {
            return false;
        }

        try
        {
            return TryDecodeCore(payload, out decoded);
        }
        catch (Exception)
        {
            // This reset keeps the rule that a false result always comes with a null record,
            // wherever inside TryDecodeCore the failure happened.
            decoded = null;
            return false;
        }
    }

    private static bool TryDecodeCore(ReadOnlySpan<byte> payload, out DigitalTouchDecoded? decoded)
    {
        decoded = null;

        var reader = new ProtoReader(payload);
        // If no field 1 is read, touchKind stays 0, which IsKnownKind does not know, so the result
        // is an UnknownPayload with raw kind 0 and the blob from field 3, or an empty blob if that
        // field is absent.
        int touchKind = 0;
        ReadOnlySpan<byte> touchBlob = ReadOnlySpan<byte>.Empty;
        string id = string.Empty;

        // Fields 1, 3 and 5 are matched by number alone, without checking the wire type. A
        // repeated field overwrites the earlier value, so its last occurrence wins, and every
        // other field is skipped according to its wire type.
        while (reader.TryReadTag(out int field, out WireType wire))
        {
            switch (field)
            {
                case 1:
                    touchKind = (int)reader.ReadVarint();
                    break;
                case 3:
                    touchBlob = reader.ReadLengthDelimited();
                    break;
                case 5:
                    // An absent field 5 leaves Id as the empty string.
                    id = Encoding.UTF8.GetString(reader.ReadLengthDelimited());
                    break;
                default:
                    reader.SkipField(wire);
                    break;
            }
        }

        // For example, a raw value of 4 becomes Sketch, while a raw value of 5 becomes Unknown and
        // reaches the default arm below.
        DigitalTouchKind kind = IsKnownKind(touchKind, out DigitalTouchKind known)
            ? known
            : DigitalTouchKind.Unknown;

        // The blob is decoded only after the whole outer message has been read, so field 3 may
        // come before or after field 1. The default arm keeps the raw number rather than the
        // mapped Unknown, along with a copy of the blob.
        DigitalTouchPayload variant = kind switch
        {
            DigitalTouchKind.Sketch => DecodeSketch(touchBlob),
            DigitalTouchKind.Heartbeat => DecodeHeartbeat(touchBlob),
            DigitalTouchKind.Tap => DecodeTap(touchBlob),
            DigitalTouchKind.Kiss => DecodeKiss(touchBlob),
            DigitalTouchKind.Fireball => DecodeFireball(touchBlob),
            _ => new UnknownPayload(touchKind, touchBlob.ToArray()),
        };

        // The id does not depend on the kind, so an Unknown result still carries it.
        decoded = new DigitalTouchDecoded(kind, id, variant);
        return true;
    }

    /// <summary>
    /// The out value is assigned on both paths because C# requires it, but the caller only uses it
    /// when the method returns true.
    /// </summary>
    private static bool IsKnownKind(int rawKind, out DigitalTouchKind kind)
    {
        switch (rawKind)
        {
            case 1:
                kind = DigitalTouchKind.Tap;
                return true;
            case 3:
                kind = DigitalTouchKind.Heartbeat;
                return true;
            case 4:
                kind = DigitalTouchKind.Sketch;
                return true;
            case 7:
                kind = DigitalTouchKind.Kiss;
                return true;
            case 8:
                kind = DigitalTouchKind.Fireball;
                return true;
            default:
                kind = DigitalTouchKind.Unknown;
                return false;
        }
    }

    /// <summary>
    /// The timestamp is the field 1 varint cast to long. Fields 2 and 3 stay as spans into data
    /// until the copy and the colour split at the end.
    /// </summary>
    private static SketchPayload DecodeSketch(ReadOnlySpan<byte> data)
    {
        long timeStamp = 0;
        ReadOnlySpan<byte> sketchData = ReadOnlySpan<byte>.Empty;
        ReadOnlySpan<byte> colorsBlob = ReadOnlySpan<byte>.Empty;

        var reader = new ProtoReader(data);
        while (reader.TryReadTag(out int field, out WireType wire))
        {
            switch (field)
            {
                case 1:
                    timeStamp = (long)reader.ReadVarint();
                    break;
                case 2:
                    sketchData = reader.ReadLengthDelimited();
                    break;
                case 3:
                    colorsBlob = reader.ReadLengthDelimited();
                    break;
                default:
                    reader.SkipField(wire);
                    break;
            }
        }

        IReadOnlyList<RgbaColor> colors = DecodeRgbaColors(colorsBlob);
        return new SketchPayload(timeStamp, sketchData.ToArray(), colors);
    }

    /// <summary>
    /// Splits the blob into 4-byte groups and passes each group's bytes in order to RgbaColor.
    /// Trailing bytes past a multiple of 4 are ignored: a 10-byte blob, for example, yields 2
    /// colours from bytes 0 to 7 and drops bytes 8 and 9.
    /// </summary>
    private static IReadOnlyList<RgbaColor> DecodeRgbaColors(ReadOnlySpan<byte> blob)
    {
        int count = blob.Length / 4;
        if (count == 0)
        {
            // A blob that is absent or shorter than 4 bytes gives the shared empty array instead
            // of a new allocation.
            return Array.Empty<RgbaColor>();
        }

        var colors = new RgbaColor[count];
        for (int i = 0; i < count; i++)
        {
            int offset = i * 4;
            colors[i] = new RgbaColor(blob[offset], blob[offset + 1], blob[offset + 2], blob[offset + 3]);
        }

        return colors;
    }

    /// <summary>
    /// Fields 1 and 6 are read as floats and field 2 as a varint. A field that is left out stays 0,
    /// so a zero rate looks the same as a missing one.
    /// </summary>
    private static HeartbeatPayload DecodeHeartbeat(ReadOnlySpan<byte> data)
    {
        float peakRate = 0;
        ulong lastBeatTime = 0;
        float receivedRate = 0;

        var reader = new ProtoReader(data);
        while (reader.TryReadTag(out int field, out WireType wire))
        {
            switch (field)
            {
                case 1:
                    peakRate = reader.ReadFloat();
                    break;
                case 2:
                    lastBeatTime = reader.ReadVarint();
                    break;
                case 6:
                    receivedRate = reader.ReadFloat();
                    break;
                default:
                    reader.SkipField(wire);
                    break;
            }
        }

        return new HeartbeatPayload(peakRate, lastBeatTime, receivedRate);
    }

    /// <summary>
    /// The three blobs come from fields 2, 3 and 4, whereas DecodeKiss reads the same three from
    /// fields 1, 2 and 3. The two numberings are different and must be kept apart when either
    /// method is changed.
    /// </summary>
    private static TapPayload DecodeTap(ReadOnlySpan<byte> data)
    {
        // f1 is not surfaced; keep the three blobs.
        ReadOnlySpan<byte> light = ReadOnlySpan<byte>.Empty;
        ReadOnlySpan<byte> taptap = ReadOnlySpan<byte>.Empty;
        ReadOnlySpan<byte> reference = ReadOnlySpan<byte>.Empty;

        var reader = new ProtoReader(data);
        while (reader.TryReadTag(out int field, out WireType wire))
        {
            switch (field)
            {
                case 2:
                    light = reader.ReadLengthDelimited();
                    break;
                case 3:
                    taptap = reader.ReadLengthDelimited();
                    break;
                case 4:
                    reference = reader.ReadLengthDelimited();
                    break;
                default:
                    reader.SkipField(wire);
                    break;
            }
        }

        // Each missing blob becomes an empty array, so the TapPayload never holds a null array.
        return new TapPayload(light.ToArray(), taptap.ToArray(), reference.ToArray());
    }

    private static KissPayload DecodeKiss(ReadOnlySpan<byte> data)
    {
        ReadOnlySpan<byte> light = ReadOnlySpan<byte>.Empty;
        ReadOnlySpan<byte> taptap = ReadOnlySpan<byte>.Empty;
        ReadOnlySpan<byte> reference = ReadOnlySpan<byte>.Empty;

        var reader = new ProtoReader(data);
        while (reader.TryReadTag(out int field, out WireType wire))
        {
            switch (field)
            {
                case 1:
                    light = reader.ReadLengthDelimited();
                    break;
                case 2:
                    taptap = reader.ReadLengthDelimited();
                    break;
                case 3:
                    reference = reader.ReadLengthDelimited();
                    break;
                default:
                    reader.SkipField(wire);
                    break;
            }
        }

        return new KissPayload(light.ToArray(), taptap.ToArray(), reference.ToArray());
    }

    /// <summary>
    /// Here field 2 is read as a float, unlike the varint that DecodeHeartbeat reads for its field
    /// 2. Fields 4 and 5 are copied as raw blobs, and any field that is absent stays 0 or empty.
    /// </summary>
    private static FireballPayload DecodeFireball(ReadOnlySpan<byte> data)
    {
        float peakRate = 0;
        float lastBeatTime = 0;
        float receivedRate = 0;
        ReadOnlySpan<byte> image = ReadOnlySpan<byte>.Empty;
        ReadOnlySpan<byte> imageN = ReadOnlySpan<byte>.Empty;

        var reader = new ProtoReader(data);
        while (reader.TryReadTag(out int field, out WireType wire))
        {
            switch (field)
            {
                case 1:
                    peakRate = reader.ReadFloat();
                    break;
                case 2:
                    lastBeatTime = reader.ReadFloat();
                    break;
                case 3:
                    receivedRate = reader.ReadFloat();
                    break;
                case 4:
                    image = reader.ReadLengthDelimited();
                    break;
                case 5:
                    imageN = reader.ReadLengthDelimited();
                    break;
                default:
                    reader.SkipField(wire);
                    break;
            }
        }

        return new FireballPayload(
            peakRate,
            lastBeatTime,
            receivedRate,
            image.ToArray(),
            imageN.ToArray());
    }
}
