using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace WeltaVio.Decoders.Typedstream.Internal;

/// <summary>
/// Sequential byte cursor over a typedstream payload. Every primitive read
/// advances the cursor; a malformed payload aborts decode rather than
/// silently misaligning. Big-endian primitives follow network byte order.
/// Signed-integer tokens use a marker-prefixed little-endian encoding.
/// </summary>
internal sealed class TypedstreamReader
{
    private readonly byte[] _data;
    private int _position;

    /// <summary>
    /// Initialises a reader at offset 0 over the supplied bytes.
    /// </summary>
    internal TypedstreamReader(byte[] data)
    {
        // The buffer is held by reference, not copied, so the caller must not change it while
        // reading.
        this._data = data ?? throw new ArgumentNullException(nameof(data));
        this._position = 0;
    }

    /// <summary>Current byte offset within the payload.</summary>
    internal int Position => this._position;

    /// <summary>Total payload length in bytes.</summary>
    internal int Length => this._data.Length;

    /// <summary>
    /// Returns a slice from <paramref name="start"/> of length
    /// <paramref name="length"/> without advancing the cursor.
    /// The caller is responsible for ensuring <c>start + length</c> does
    /// not exceed <see cref="Length"/>; the span read itself still
    /// throws AOOBE if it does.
    /// </summary>
    internal ReadOnlySpan<byte> PeekSpan(int start, int length) => this._data.AsSpan(start, length);

    /// <summary>
    /// Moves the cursor forward by exactly <paramref name="count"/> bytes.
    /// Throws <see cref="System.IO.InvalidDataException"/> if the move
    /// would overrun the buffer.
    /// </summary>
    internal void Advance(int count)
    {
        this.EnsureRemaining(count);
        this._position += count;
    }

    /// <summary>
    /// Moves the cursor backward by exactly <paramref name="count"/> bytes.
    /// Throws <see cref="System.IO.InvalidDataException"/> if the move
    /// would go before the start of the buffer.
    /// </summary>
    /// <param name="count">Bytes to step back; must not exceed the current position.</param>
    internal void Retreat(int count)
    {
        // Position and count are not otherwise validated, so a negative count moves the cursor
        // forward without a bounds check.
        if ((this._position - count) < 0)
        {
            throw new InvalidDataException(
                $"Cannot retreat {count} bytes from offset {this._position}");
        }

        this._position -= count;
    }

    /// <summary>
    /// Returns true when at least <paramref name="count"/> more bytes are
    /// available. Use as a precondition for variable-width string reads.
    /// </summary>
    internal bool HasRemaining(int count) => (this._position + count) <= this._data.Length;

    /// <summary>
    /// Reads the byte at the absolute buffer position without advancing.
    /// Returns null when the position is outside the buffer.
    /// </summary>
    internal byte? PeekByteAt(int absolutePosition)
    {
        // Returning null instead of throwing lets scanning loops stop at the end of the buffer.
        if (absolutePosition < 0 || absolutePosition >= this._data.Length)
        {
            return null;
        }

        return this._data[absolutePosition];
    }

    /// <summary>
    /// Reads a single unsigned byte at the cursor and advances by 1.
    /// </summary>
    internal byte ReadByte()
    {
        this.EnsureRemaining(1);
        return this._data[this._position++];
    }

    /// <summary>
    /// Peeks the byte at the cursor without advancing.
    /// </summary>
    internal byte PeekByte()
    {
        this.EnsureRemaining(1);
        return this._data[this._position];
    }

    /// <summary>
    /// Reads a 16-bit big-endian signed integer at the cursor and advances by 2.
    /// </summary>
    internal short ReadInt16BigEndian()
    {
        this.EnsureRemaining(2);
        var value = BinaryPrimitives.ReadInt16BigEndian(this._data.AsSpan(this._position, 2));
        this._position += 2;
        return value;
    }

    /// <summary>
    /// Reads a 32-bit big-endian signed integer at the cursor and advances by 4.
    /// </summary>
    internal int ReadInt32BigEndian()
    {
        this.EnsureRemaining(4);
        var value = BinaryPrimitives.ReadInt32BigEndian(this._data.AsSpan(this._position, 4));
        this._position += 4;
        return value;
    }

    /// <summary>
    /// Reads a 64-bit big-endian signed integer at the cursor and advances by 8.
    /// </summary>
    internal long ReadInt64BigEndian()
    {
        this.EnsureRemaining(8);
        var value = BinaryPrimitives.ReadInt64BigEndian(this._data.AsSpan(this._position, 8));
        this._position += 8;
        return value;
    }

    /// <summary>
    /// Reads a typedstream signed-integer field at the cursor.
    /// Field width depends on the 1-byte leading marker:
    /// <list type="bullet">
    ///   <item>Below 0x80 &mdash; the marker byte itself is the value</item>
    ///   <item>0x80 &mdash; literal zero (no payload bytes follow)</item>
    ///   <item>0x81 &mdash; two signed bytes, little-endian</item>
    ///   <item>0x82 &mdash; four signed bytes, little-endian</item>
    ///   <item>0x83 &mdash; eight signed bytes, little-endian</item>
    ///   <item>0x84 &mdash; reference-tag opcode; throws</item>
    ///   <item>Any other marker &mdash; throws</item>
    /// </list>
    /// </summary>
    internal long ReadSignedIntegerLE()
    {
        // Consuming the marker first means error messages report offset Position - 1, the marker's
        // own offset.
        var marker = this.ReadByte();
        if (marker < 0x80)
        {
            // One-byte values are 0 to 127 only; negative numbers need a wider marker.
            return marker;
        }

        switch (marker)
        {
            // The 0x80 marker encodes zero with no payload bytes, so the cursor moves by one byte
            // only.
            case 0x80:
                return 0L;
            case 0x81:
            {
                this.EnsureRemaining(2);
                // Multi-byte payloads are signed little-endian, unlike the big-endian readers
                // above. For example, 0x81 FF FF reads as -1.
                var value = BinaryPrimitives.ReadInt16LittleEndian(this._data.AsSpan(this._position, 2));
                this._position += 2;
                return value;
            }

            case 0x82:
            {
                this.EnsureRemaining(4);
                var value = BinaryPrimitives.ReadInt32LittleEndian(this._data.AsSpan(this._position, 4));
                this._position += 4;
                return value;
            }

            case 0x83:
            {
                this.EnsureRemaining(8);
                var value = BinaryPrimitives.ReadInt64LittleEndian(this._data.AsSpan(this._position, 8));
                this._position += 8;
                return value;
            }

            // A reference tag here means the stream is misaligned, so decoding stops instead of
            // guessing.
            case 0x84:
                throw new InvalidDataException(
                    $"Unexpected reference-tag opcode 0x84 in signed-integer field at offset {this._position - 1}");
            default:
                throw new InvalidDataException(
                    $"Unsupported signed-integer marker 0x{marker:X2} at offset {this._position - 1}");
        }
    }

    /// <summary>
    /// Reads an NSString length-prefix:
    /// <list type="bullet">
    ///   <item>Bytes &lt; 0x80 &mdash; one-byte direct length.</item>
    ///   <item>0x81 &mdash; the next byte is the length (0..255).</item>
    ///   <item>0x82 &mdash; the next two bytes (BE) form the length (0..65535).</item>
    ///   <item>0x84 and any other marker &mdash; throws.</item>
    /// </list>
    /// </summary>
    internal int ReadNSStringLengthShortForm()
    {
        // Unlike ReadSignedIntegerLE, this form has no 0x80 or 0x83 case, so both markers throw.
        var marker = this.ReadByte();
        if (marker < 0x80)
        {
            return marker;
        }

        switch (marker)
        {
            case 0x81:
                // The one-byte form is unsigned, so 0x81 0xFF gives 255, not -1.
                return (int)this.ReadByte();
            case 0x82:
            {
                this.EnsureRemaining(2);
                // The two-byte length is unsigned big-endian, unlike the little-endian
                // signed-integer field.
                var value = BinaryPrimitives.ReadUInt16BigEndian(this._data.AsSpan(this._position, 2));
                this._position += 2;
                return value;
            }

            case 0x84:
                throw new InvalidDataException(
                    $"Unexpected reference-tag opcode 0x84 in NSString length context at offset {this._position - 1}");
            default:
                throw new InvalidDataException(
                    $"Unsupported NSString length marker 0x{marker:X2} at offset {this._position - 1}");
        }
    }

    /// <summary>
    /// Reads an NSString length-prefixed UTF-8 string at the cursor (length
    /// prefix per <see cref="ReadNSStringLengthShortForm"/> then UTF-8 bytes).
    /// Empty strings are returned for a zero length.
    /// </summary>
    internal string ReadLengthPrefixedUtf8String()
    {
        var length = this.ReadNSStringLengthShortForm();
        // Zero length returns early without reading a payload or an end marker.
        if (length == 0)
        {
            return string.Empty;
        }

        this.EnsureRemaining(length);
        // Invalid UTF-8 is not rejected here; the decoder replaces bad sequences with U+FFFD.
        var text = Encoding.UTF8.GetString(this._data, this._position, length);
        this._position += length;
        return text;
    }

    /// <summary>
    /// Throws InvalidDataException when the requested count is not satisfiable.
    /// </summary>
    private void EnsureRemaining(int count)
    {
        if ((this._position + count) > this._data.Length)
        {
            throw new InvalidDataException(
                $"Unexpected end of typedstream (need {count} bytes at offset {this._position}, have {this._data.Length - this._position})");
        }
    }
}
