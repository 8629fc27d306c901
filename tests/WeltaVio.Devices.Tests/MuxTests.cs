/*
 * Covers the mux layer at three levels. MuxFrame tests cover byte encoding and pulling whole
 * frames out of a growing buffer. UsbMuxSession tests cover the version handshake and connections
 * over an IMuxPipe played by ScriptedPhone. UsbmuxdServer tests cover its plist answers for pair
 * records and the device list, and one test covers AppleMuxDirectHost in Auto mode. ScriptedPhone
 * replies synchronously inside Write, queueing frames that the session's Read then takes. Session
 * tests start through StartedAsync, which answers the version request with 2, and then swap in an
 * Answer script for SYN frames.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;
using Netimobiledevice.Plist;
using WeltaVio.Devices.HostInterop.AppleMux;

namespace WeltaVio.Devices.Tests;

public class MuxFrameTests
{
    [Fact]
    public void Version2Frame_CarriesMagicSequencesAndTotalLength()
    {
        // Encode's arguments are version, protocol, a sequence number, the rx sequence, a header
        // block and the payload. A version 2 frame is a 16-byte header, then the 20-byte block,
        // then 3 payload bytes, which makes 39 bytes.
        var frame = MuxFrame.Encode(2, MuxProtocol.Tcp, 7, 9, new byte[20], [1, 2, 3]);

        Assert.Equal(16 + 20 + 3, frame.Length);
        Assert.Equal(MuxProtocol.Tcp, MuxFrame.ReadProtocol(frame));
        // The length field at offset 4 counts the whole frame, header included, so it holds 39 and
        // not 3.
        Assert.Equal((uint)frame.Length, BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(4)));
        Assert.Equal(MuxFrame.Magic, BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(8)));
        // The third argument, 7, sits as a big-endian UInt16 at offset 12. ReadRxSeq picks the
        // fourth argument, 9, out of the header.
        Assert.Equal(7, BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(12)));
        Assert.Equal(9, MuxFrame.ReadRxSeq(frame));
    }

    [Fact]
    public void VersionRequest_GoesOutWithTheShortHeaderAskingForVersion2()
    {
        var frame = MuxFrame.EncodeVersionRequest();

        // The version request uses the 8-byte short header and a 12-byte body whose first
        // big-endian word asks for version 2.
        Assert.Equal(8 + 12, frame.Length);
        Assert.Equal(MuxProtocol.Version, MuxFrame.ReadProtocol(frame));
        Assert.Equal(2u, BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(8)));
    }

    [Fact]
    public void TcpHeader_RoundTripsWithDataOffsetFive()
    {
        var tcp = new TcpHeader(1, 62078, 0x01020304, 0xA0B0C0D0, TcpFlags.Syn | TcpFlags.Ack, 512);

        var bytes = MuxFrame.EncodeTcpHeader(tcp);

        // Byte 12 of a TCP header holds the data offset in its upper nibble, so 0x50 means 5
        // words, or 20 bytes, with no options.
        Assert.Equal(0x50, bytes[12]);
        // TcpHeader compares by value, so this checks that every field survives the encode and
        // decode.
        Assert.Equal(tcp, MuxFrame.DecodeTcpHeader(bytes));
    }

    [Fact]
    public void TryTakeFrame_WaitsForAWholeFrameAndLeavesTheNextOneInTheBuffer()
    {
        var first = MuxFrame.Encode(1, MuxProtocol.Control, 0, 0, [], [1, 2]);
        var second = MuxFrame.Encode(1, MuxProtocol.Control, 0, 0, [], [3]);
        // Nine bytes cover the length field, but not the whole first frame.
        var buffer = new List<byte>(first[..9]);

        // An incomplete frame must yield false and leave the buffer untouched, so the caller can
        // append more bytes and try again.
        Assert.False(MuxFrame.TryTakeFrame(buffer, out _));
        Assert.Equal(9, buffer.Count);

        buffer.AddRange(first[9..]);
        buffer.AddRange(second);
        // Only the first frame's own bytes are consumed, and the second frame stays whole at the
        // front of the buffer.
        Assert.True(MuxFrame.TryTakeFrame(buffer, out var taken));
        Assert.Equal(first, taken);
        Assert.Equal(second, buffer.ToArray());
    }

    [Fact]
    public void TryTakeFrame_RejectsALengthShorterThanTheHeader()
    {
        // The length field says 4, which is smaller than even the 8-byte short header, so this is
        // malformed data rather than a partial frame.
        var buffer = new List<byte> { 0, 0, 0, 6, 0, 0, 0, 4 };

        Assert.Throws<InvalidDataException>(() => MuxFrame.TryTakeFrame(buffer, out _));
    }
}

public class UsbMuxSessionTests
{
    /// <summary>A phone end of the mux pipe: frames the session writes are answered by the script.</summary>
    private sealed class ScriptedPhone : IMuxPipe
    {
        /// <summary>
        /// Frames headed to the session. Read blocks on Take until one arrives or adding is marked
        /// complete.
        /// </summary>
        private readonly BlockingCollection<byte[]> _toHost = new();
        private readonly List<byte[]> _written = [];
        /// <summary>
        /// The session writes from its own threads while the test reads, so the list is copied
        /// under the same lock that Write takes.
        /// </summary>
        public byte[][] Written
        {
            get { lock (_written) return _written.ToArray(); }
        }
        /// <summary>
        /// By default nothing is answered. Tests replace this script to react to frames the session
        /// writes.
        /// </summary>
        public Func<byte[], IEnumerable<byte[]>> Answer = _ => [];

        /// <summary>
        /// Copies the next queued frame into the caller's buffer, which must be at least as long as
        /// the frame, and returns its length.
        /// </summary>
        public int Read(byte[] buffer)
        {
            try
            {
                var frame = _toHost.Take();
                frame.CopyTo(buffer, 0);
                return frame.Length;
            }
            catch (InvalidOperationException)
            {
                // Take throws InvalidOperationException once adding is complete and the queue is
                // empty. Returning 0 is how Unplug and Dispose reach the session as end of stream.
                return 0;
            }
        }

        public void Write(byte[] frame)
        {
            lock (_written)
                _written.Add(frame);
            // Replies are queued before Write returns, so the session can read an answer to any
            // frame it has just sent.
            foreach (var reply in Answer(frame))
                _toHost.Add(reply);
        }

        public void Send(byte[] frame) => _toHost.Add(frame);
        /// <summary>
        /// After CompleteAdding, frames already queued are still handed out. Only then does Read
        /// return 0.
        /// </summary>
        public void Unplug() => _toHost.CompleteAdding();
        public void Dispose() => _toHost.CompleteAdding();
    }

    private static byte[] VersionReply(uint version)
    {
        var payload = new byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(payload, version);
        // The agreed version goes as the first big-endian word of a 12-byte block, the same shape
        // the request carries.
        return MuxFrame.Encode(0, MuxProtocol.Version, 0, 0, payload, default);
    }

    /// <summary>
    /// Builds a version 2 TCP frame as the phone would send it: both header sequence fields 0, the
    /// 20-byte TCP header, then any payload.
    /// </summary>
    private static byte[] PhoneTcp(TcpHeader tcp, byte[]? payload = null) =>
        MuxFrame.Encode(2, MuxProtocol.Tcp, 0, 0, MuxFrame.EncodeTcpHeader(tcp), payload ?? []);

    /// <summary>
    /// The TCP header follows the 16-byte version 2 header. Frames of other protocols yield a
    /// default header whose Flags match no pattern below.
    /// </summary>
    private static TcpHeader TcpOf(byte[] frame) => MuxFrame.ReadProtocol(frame) == MuxProtocol.Tcp
        ? MuxFrame.DecodeTcpHeader(frame.AsSpan(16, 20))
        : default;

    private static async Task<(ScriptedPhone Phone, UsbMuxSession Session)> StartedAsync()
    {
        var phone = new ScriptedPhone();
        // The answer is set before StartAsync, so the version request written during the handshake
        // finds its reply already scripted.
        phone.Answer = f => MuxFrame.ReadProtocol(f) == MuxProtocol.Version ? [VersionReply(2)] : [];
        var session = new UsbMuxSession(phone, NullLogger.Instance);
        await session.StartAsync(CancellationToken.None);
        return (phone, session);
    }

    [Fact]
    public async Task Handshake_AgreesVersion2AndSendsTheSetupFrame()
    {
        var (phone, session) = await StartedAsync();
        using var _ = session;

        // The last frame written once the handshake is done is the Setup frame, and the test
        // checks its first byte after the 16-byte header.
        var setup = phone.Written[^1];
        Assert.Equal(MuxProtocol.Setup, MuxFrame.ReadProtocol(setup));
        Assert.Equal(0x07, setup[16]);
    }

    [Fact]
    public async Task Connection_OpensOnSynAckThenDeliversAndAcknowledgesData()
    {
        var (phone, session) = await StartedAsync();
        using var _ = session;
        // Replaces the handshake script. A SYN is answered with SYN|ACK with the ports swapped,
        // sequence 1000 and acknowledgement syn.Seq + 1.
        phone.Answer = f => TcpOf(f) is { Flags: TcpFlags.Syn } syn
            ? [PhoneTcp(new TcpHeader(syn.DestinationPort, syn.SourcePort, 1000, syn.Seq + 1, TcpFlags.Syn | TcpFlags.Ack, 512))]
            : [];

        var connection = await session.ConnectAsync(62078, CancellationToken.None);
        // The data starts at sequence 1001, one past the SYN|ACK's 1000, and carries 3 bytes.
        phone.Send(PhoneTcp(new TcpHeader(62078, connection.SourcePort, 1001, 1, TcpFlags.Ack, 512), [9, 8, 7]));
        var received = await connection.ReceiveAsync(CancellationToken.None);

        Assert.Equal([9, 8, 7], received);
        Assert.Equal(62078, TcpOf(phone.Written.First(f => TcpOf(f).Flags == TcpFlags.Syn)).DestinationPort);
        // The acknowledgement is sent asynchronously, so the test polls for it. The expected value
        // is 1001 + 3 = 1004.
        await WaitUntil(() => phone.Written.Any(f => TcpOf(f) is { Flags: TcpFlags.Ack, Ack: 1004 }));
        // The window field of 512 is read as shifted left by 8, which gives 131072.
        Assert.Equal(512u << 8, connection.RemoteWindow);
    }

    [Fact]
    public async Task Connection_RefusedByReset_Throws()
    {
        var (phone, session) = await StartedAsync();
        using var _ = session;
        // A reset in answer to the SYN has to surface as an IOException from ConnectAsync.
        phone.Answer = f => TcpOf(f) is { Flags: TcpFlags.Syn } syn
            ? [PhoneTcp(new TcpHeader(syn.DestinationPort, syn.SourcePort, 0, 0, TcpFlags.Rst, 0))]
            : [];

        await Assert.ThrowsAsync<IOException>(() => session.ConnectAsync(1234, CancellationToken.None));
    }

    [Fact]
    public async Task Unplug_EndsTheSessionAndClosesItsConnections()
    {
        var (phone, session) = await StartedAsync();
        using var _ = session;
        phone.Answer = f => TcpOf(f) is { Flags: TcpFlags.Syn } syn
            ? [PhoneTcp(new TcpHeader(syn.DestinationPort, syn.SourcePort, 0, 1, TcpFlags.Syn | TcpFlags.Ack, 512))]
            : [];
        var connection = await session.ConnectAsync(62078, CancellationToken.None);

        // Unplug makes Read return 0. Terminated completing shows the session noticed, and
        // WaitAsync bounds the wait to five seconds.
        phone.Unplug();
        await session.Terminated.WaitAsync(TimeSpan.FromSeconds(5));

        // After the session ends, a receive yields null as end of stream and a send throws, rather
        // than either one blocking.
        Assert.Null(await connection.ReceiveAsync(CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => connection.SendAsync(new byte[1], CancellationToken.None));
    }

    [Fact]
    public async Task Handshake_FailsWithIOExceptionWhenThePipeCloses()
    {
        var phone = new ScriptedPhone();
        // The pipe is closed before the session exists, so the handshake's first read gets 0 at
        // once instead of blocking.
        phone.Unplug();
        using var session = new UsbMuxSession(phone, NullLogger.Instance);

        await Assert.ThrowsAsync<IOException>(() => session.StartAsync(CancellationToken.None));
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls up to 100 times at 20 ms, about two seconds, then asserts once more so that a
        // timeout fails on the condition itself.
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(20);
        Assert.True(condition());
    }
}

public class UsbmuxdServerTests
{
    /// <summary>
    /// Builds a plist request with MessageType and, when given, the PairRecordID and PairRecordData
    /// keys.
    /// </summary>
    private static DictionaryNode Request(string type, string? record = null, byte[]? data = null)
    {
        var request = new DictionaryNode { { "MessageType", new StringNode(type) } };
        if (record is not null) request.Add("PairRecordID", new StringNode(record));
        if (data is not null) request.Add("PairRecordData", new DataNode(data));
        return request;
    }

    /// <summary>
    /// The cast throws if the reply's Number is missing or not an integer, which fails the test.
    /// </summary>
    private static long Number(DictionaryNode reply) => ((IntegerNode)reply["Number"]).Value;

    [Fact]
    public void PairRecords_AreSavedReadAndDeletedByUdid()
    {
        using var server = new UsbmuxdServer(new PairRecordDirectory(Directory.CreateTempSubdirectory().FullName), NullLogger.Instance);
        const string udid = "00008110ABCDEF0123456789";

        // Reading before any save answers ResultBadDevice. Saving then answers ResultOk.
        Assert.Equal(UsbmuxdServer.ResultBadDevice, Number(server.Answer("ReadPairRecord", Request("ReadPairRecord", udid))));
        Assert.Equal(UsbmuxdServer.ResultOk, Number(server.Answer("SavePairRecord", Request("SavePairRecord", udid, [1, 2]))));
        // The bare and the canonical form of a UDID name one record.
        var read = server.Answer("ReadPairRecord", Request("ReadPairRecord", "00008110-ABCDEF0123456789"));
        Assert.Equal([1, 2], ((DataNode)read["PairRecordData"]).Value);
        // Deleting by the bare form removes the record that was read through the hyphenated form.
        server.Answer("DeletePairRecord", Request("DeletePairRecord", udid));
        Assert.Equal(UsbmuxdServer.ResultBadDevice, Number(server.Answer("ReadPairRecord", Request("ReadPairRecord", udid))));
    }

    [Fact]
    public void PairRecord_WithAnIdThatIsNoUdid_IsABadCommand()
    {
        using var server = new UsbmuxdServer(new PairRecordDirectory(Directory.CreateTempSubdirectory().FullName), NullLogger.Instance);

        // An ID containing dots and a slash is answered as a malformed request rather than as an
        // unknown device.
        Assert.Equal(UsbmuxdServer.ResultBadCommand, Number(server.Answer("ReadPairRecord", Request("ReadPairRecord", "../x"))));
    }

    [Fact]
    public void ListDevices_NamesAttachedPhonesByCanonicalUdid()
    {
        using var server = new UsbmuxdServer(new PairRecordDirectory(Directory.CreateTempSubdirectory().FullName), NullLogger.Instance);
        // AddDevice returns the ID the list reports. The session over NoPipe is never started and
        // serves only as the device's handle.
        var id = server.AddDevice("00008110ABCDEF0123456789", 0x12A8, new UsbMuxSession(new NoPipe(), NullLogger.Instance));

        var list = (ArrayNode)server.Answer("ListDevices", Request("ListDevices"))["DeviceList"];

        var properties = (DictionaryNode)((DictionaryNode)list.Single())["Properties"];
        Assert.Equal(id, ((IntegerNode)properties["DeviceID"]).Value);
        // The phone was added under the bare UDID but is listed with the hyphenated form.
        Assert.Equal("00008110-ABCDEF0123456789", ((StringNode)properties["SerialNumber"]).Value);
        server.RemoveDevice(id);
        // Removing by the returned ID empties the device list again.
        Assert.Equal(0, ((ArrayNode)server.Answer("ListDevices", Request("ListDevices"))["DeviceList"]).Count);
    }

    private sealed class NoPipe : IMuxPipe
    {
        /// <summary>
        /// Reads as closed straight away and drops every write.
        /// </summary>
        public int Read(byte[] buffer) => 0;
        public void Write(byte[] frame) { }
        public void Dispose() { }
    }
}

public class AppleMuxDirectHostTests
{
    [Fact]
    public async Task AutoMode_WhereTheNamedEventCannotBeMade_StandsDownWithoutStoppingTheHost()
    {
        if (OperatingSystem.IsWindows())
            return; // Windows creates the named event and serves.
        // Auto mode with every collaborator either null or failing, a loopback endpoint on port 0,
        // a fresh folder and a 50 ms interval.
        using var host = new AppleMuxDirectHost(WeltaVio.Core.Models.UsbMuxMode.Auto, null!, null!, _ => false, () => [],
            _ => throw new IOException(), new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0),
            AppleMuxDirectHost.QueryMuxReadyEvent, Directory.CreateTempSubdirectory().FullName, TimeSpan.FromMilliseconds(50),
            NullLogger.Instance);

        await host.StartAsync(CancellationToken.None);
        // ExecuteTask is awaited with a five-second bound, so a host that keeps running fails here
        // instead of hanging.
        await host.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(5));

        // Completing successfully, not faulted, with IsServing false means the host stood down
        // quietly.
        Assert.True(host.ExecuteTask.IsCompletedSuccessfully);
        Assert.False(host.IsServing);
    }
}
