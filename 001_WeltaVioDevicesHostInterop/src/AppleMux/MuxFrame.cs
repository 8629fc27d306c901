using System.Buffers.Binary;
using System.IO;

namespace WeltaVio.Devices.HostInterop.AppleMux;

/// <summary>
/// Frames of the usbmux protocol. Each frame starts with an 8-byte header: protocol type and
/// total length (<c>n + 8</c> for payload size <c>n</c>), both big-endian. Version 2 extends the
/// header to 16 bytes with the constant <c>0xFEEDFACE</c>, the sequence number of this frame and
/// the last sequence number received from the other side.
/// </summary>
internal static class MuxFrame
{
    public const int V1HeaderSize = 8;
    public const int V2HeaderSize = 16;
    public const int TcpHeaderSize = 20;
    /// <summary>Largest single frame accepted from the stream.</summary>
    public const int UsbMtu = 49152;
    /// <summary><see cref="UsbMtu"/> less the 16-byte version-2 frame header and the 20-byte TCP
    /// header: the most TCP payload one frame can carry.</summary>
    public const int MaxTcpPayload = UsbMtu - V2HeaderSize - TcpHeaderSize;
    public const uint Magic = 0xFEEDFACE;

    public static int HeaderSize(int version) => version < 2 ? V1HeaderSize : V2HeaderSize;

    public static byte[] Encode(
        int version,
        MuxProtocol protocol,
        ushort txSeq,
        ushort rxSeq,
        ReadOnlySpan<byte> header,
        ReadOnlySpan<byte> payload)
    {
        var frameHeader = HeaderSize(version);
        var frame = new byte[frameHeader + header.Length + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)protocol);
        // The length written covers the whole frame including this header, e.g. a version-2 frame
        // with a 20-byte TCP header and 100 payload bytes records 136.
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(4), (uint)frame.Length);
        if (version >= 2)
        {
            // Bytes 8 to 15 exist only in version 2; a version-0 or version-1 frame has no
            // sequence numbers, so the txSeq and rxSeq arguments are ignored there.
            BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(8), Magic);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(12), txSeq);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(14), rxSeq);
        }
        header.CopyTo(frame.AsSpan(frameHeader));
        payload.CopyTo(frame.AsSpan(frameHeader + header.Length));
        return frame;
    }

    public static byte[] EncodeVersionRequest()
    {
        // stackalloc memory is not guaranteed zeroed, so the clear keeps the last eight request
        // bytes at zero.
        Span<byte> payload = stackalloc byte[12];
        payload.Clear();
        BinaryPrimitives.WriteUInt32BigEndian(payload, 2);
        // The version request itself always goes out with the 8-byte header, because the version
        // has not been agreed yet.
        return Encode(version: 0, MuxProtocol.Version, 0, 0, payload, default);
    }

    public static byte[] EncodeTcpHeader(TcpHeader tcp)
    {
        var header = new byte[TcpHeaderSize];
        BinaryPrimitives.WriteUInt16BigEndian(header, tcp.SourcePort);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), tcp.DestinationPort);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), tcp.Seq);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), tcp.Ack);
        // The high nibble is the header length in 32-bit words: 5 × 4 = 20 bytes. Bytes 16 to 19,
        // checksum and urgent pointer, stay zero.
        header[12] = 0x50; // data offset 5, no options
        header[13] = (byte)tcp.Flags;
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(14), tcp.Window);
        return header;
    }

    public static TcpHeader DecodeTcpHeader(ReadOnlySpan<byte> header) => new(
        BinaryPrimitives.ReadUInt16BigEndian(header),
        BinaryPrimitives.ReadUInt16BigEndian(header[2..]),
        BinaryPrimitives.ReadUInt32BigEndian(header[4..]),
        BinaryPrimitives.ReadUInt32BigEndian(header[8..]),
        (TcpFlags)header[13],
        BinaryPrimitives.ReadUInt16BigEndian(header[14..]));

    public static MuxProtocol ReadProtocol(ReadOnlySpan<byte> frame)
        => (MuxProtocol)BinaryPrimitives.ReadUInt32BigEndian(frame);

    /// <summary>
    /// Valid only for version-2 frames of at least 16 bytes; on a version-1 frame these bytes are
    /// payload.
    /// </summary>
    public static ushort ReadRxSeq(ReadOnlySpan<byte> frame)
        => BinaryPrimitives.ReadUInt16BigEndian(frame[14..]);

    /// <summary>Splits one complete frame off the front of the stream buffer, if
    /// present. The length prefix includes its own 8 bytes, so nothing shorter is
    /// a real frame — a smaller value means the stream is misaligned, not us.</summary>
    public static bool TryTakeFrame(List<byte> buffer, out byte[] frame)
    {
        frame = [];
        if (buffer.Count < V1HeaderSize)
        {
            return false;
        }
        // The length field is read from bytes 4 to 7 even for version-2 frames, since both header
        // layouts put it there; a value outside 8..UsbMtu means the stream is misaligned, and
        // waiting for more bytes would never realign it.
        var length = (int)BinaryPrimitives.ReadUInt32BigEndian((byte[])[buffer[4], buffer[5], buffer[6], buffer[7]]);
        if (length is < V1HeaderSize or > UsbMtu)
        {
            throw new InvalidDataException($"Implausible usbmux frame length {length}");
        }
        if (buffer.Count < length)
        {
            return false;
        }
        // The frame is copied out before being removed, so bytes after it stay at the front of the
        // buffer for the next call.
        frame = buffer.GetRange(0, length).ToArray();
        buffer.RemoveRange(0, length);
        return true;
    }
}
