using System.Buffers.Binary;
using System.IO;

namespace WeltaVio.Core.BalloonPlugins.Protobuf;

/// <summary>
/// Minimal protobuf wire-format reader. Reads the four wire types
/// Varint, LengthDelimited, Fixed64 and Fixed32, and can skip fields
/// the caller doesn't need.
/// </summary>
public ref struct ProtoReader
{
    private ReadOnlySpan<byte> _data;
    private int _pos;

    public ProtoReader(ReadOnlySpan<byte> data)
    {
        _data = data;
        _pos = 0;
    }

    /// <summary>True when the buffer has been fully consumed.</summary>
    public bool End => _pos >= _data.Length;

    /// <summary>
    /// Reads the next field tag (field number and wire type). Advances
    /// past the tag varint only — the caller is responsible for reading or
    /// skipping the field value.
    /// </summary>
    public bool TryReadTag(out int fieldNumber, out WireType wireType)
    {
        if (End)
        {
            fieldNumber = 0;
            wireType = WireType.Varint;
            return false;
        }

        // The cast keeps only the low 32 bits of the varint, so any higher bits in an oversized
        // tag are dropped.
        uint rawTag = (uint)ReadVarint();
        wireType = (WireType)(rawTag & 0x07);
        // A tag of 0x0A decodes to field 1 with wire type 2. Field number 0 is not rejected here.
        fieldNumber = (int)(rawTag >> 3);

        // Only Varint (0), Fixed64 (1), LengthDelimited (2) and Fixed32 (5) are
        // accepted; the group wire types (3, 4) and anything else are rejected.
        if ((byte)wireType is not 0 and not 1 and not 2 and not 5)
        {
            // By this point _pos is already past the tag, so the offset in the message points just
            // after it.
            throw new InvalidDataException(
                $"Unsupported protobuf wire type {(byte)wireType} at byte offset {_pos}.");
        }

        return true;
    }

    /// <summary>Reads a base-128 varint and advances past it.</summary>
    public ulong ReadVarint()
    {
        ulong result = 0;
        int shift = 0;
        // Each byte carries 7 value bits, least significant group first, and a set high bit means
        // another byte follows. For example, 0xAC 0x02 decodes to 0x2C | (0x02 << 7) = 300.
        do
        {
            if (_pos >= _data.Length)
            {
                throw new InvalidDataException("Protobuf varint extends past end of buffer.");
            }

            byte b = _data[_pos++];
            result |= (ulong)(b & 0x7F) << shift;

            if ((b & 0x80) == 0)
            {
                return result;
            }

            // At most 10 bytes are read (shifts 0 to 63). A tenth byte with its continuation bit
            // set ends in the exception below. Bits shifted past 64 in the tenth byte are lost.
            shift += 7;
        }
        while (shift < 64);

        throw new InvalidDataException("Protobuf varint exceeds 64 bits.");
    }

    /// <summary>Reads an 8-byte little-endian sfixed64 (signed 64-bit) and advances.</summary>
    public long ReadSFixed64()
    {
        // The bounds check comes before any advance, so a short buffer throws without moving the
        // reader.
        if (_pos + 8 > _data.Length)
        {
            throw new InvalidDataException("Buffer too short to read sfixed64.");
        }

        long value = BinaryPrimitives.ReadInt64LittleEndian(_data.Slice(_pos, 8));
        _pos += 8;
        return value;
    }

    /// <summary>Reads a 4-byte little-endian fixed32 and advances.</summary>
    public uint ReadFixed32()
    {
        if (_pos + 4 > _data.Length)
        {
            throw new InvalidDataException("Buffer too short to read fixed32.");
        }

        uint value = BinaryPrimitives.ReadUInt32LittleEndian(_data.Slice(_pos, 4));
        _pos += 4;
        return value;
    }

    /// <summary>Reads a 4-byte little-endian float (IEEE 754 binary32) and advances.</summary>
    public float ReadFloat() => BitConverter.Int32BitsToSingle((int)ReadFixed32());

    /// <summary>
    /// Reads a length-delimited field (string, bytes, embedded message) and
    /// returns a slice over the underlying buffer. Advances past the field.
    /// </summary>
    public ReadOnlySpan<byte> ReadLengthDelimited()
    {
        // A length of 2^31 or more wraps to a negative int through this cast, and the check below
        // catches it. Higher bits are truncated.
        int length = (int)ReadVarint();
        if (length < 0)
        {
            throw new InvalidDataException("Negative length on length-delimited field.");
        }

        // _pos + length can't overflow here: both values are non-negative and bounded by
        // int.MaxValue, and _pos never exceeds _data.Length.
        if (_pos + length > _data.Length)
        {
            throw new InvalidDataException(
                $"Length-delimited field length {length} extends past end of buffer.");
        }

        // The returned span aliases the input buffer, so it stays valid only as long as that
        // buffer does.
        var slice = _data.Slice(_pos, length);
        _pos += length;
        return slice;
    }

    /// <summary>
    /// Skips a field whose value we don't need. The caller has already
    /// consumed the tag; this advances past the value itself.
    /// </summary>
    public void SkipField(WireType wireType)
    {
        // Each case checks bounds before advancing, so a truncated field throws instead of leaving
        // _pos past the end.
        switch (wireType)
        {
            case WireType.Varint:
                ReadVarint();
                break;

            case WireType.Fixed64:
                if (_pos + 8 > _data.Length)
                {
                    throw new InvalidDataException("Buffer too short to skip fixed64 field.");
                }

                _pos += 8;
                break;

            case WireType.LengthDelimited:
                ReadLengthDelimited();
                break;

            case WireType.Fixed32:
                if (_pos + 4 > _data.Length)
                {
                    throw new InvalidDataException("Buffer too short to skip fixed32 field.");
                }

                _pos += 4;
                break;

            default:
                throw new InvalidDataException(
                    $"Cannot skip unknown wire type {(byte)wireType}.");
        }
    }
}
