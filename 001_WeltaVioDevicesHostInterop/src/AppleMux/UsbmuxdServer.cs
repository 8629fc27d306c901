/*
 * Runs a usbmuxd endpoint on a TCP listener, with one serving task per accepted client that reads
 * framed plist requests until the client closes or sends bad input. Listen requests register the
 * client's socket and tag in a shared listener list, so that AddDevice and RemoveDevice can push
 * Attached and Detached notices to it. A Connect that succeeds hands the socket to a tunnel task
 * and stops serving it as a usbmuxd client. _gate guards both the device table and the listener
 * list, and sends take a lock on the socket, so notices from other threads never interleave with
 * replies. Start must be called before clients can reach it, and Dispose stops accepting, cancels
 * pending connects and closes the listening clients.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Netimobiledevice.Plist;

namespace WeltaVio.Devices.HostInterop.AppleMux;

/// <summary>
/// An in-process usbmuxd on a local TCP endpoint, serving the phones attached through
/// <see cref="UsbMuxSession"/>s. It speaks the plist form of the usbmuxd client protocol: a
/// 16-byte little-endian header (length, version 1, message 8, tag) and an XML plist. It answers
/// ListDevices, Listen (then Attached/Detached notices), Connect (the client socket then becomes a
/// <see cref="MuxTunnel"/> to the phone's port), ReadBUID and Read/Save/DeletePairRecord from
/// the <see cref="PairRecordDirectory"/>.
/// </summary>
internal sealed class UsbmuxdServer : IDisposable
{
    private const int HeaderSize = 16;
    private const uint PlistVersion = 1;
    private const uint PlistMessage = 8;
    /// <summary>
    /// Caps the declared message length at 1 MiB (1048576 bytes), so a bad length cannot make the
    /// server allocate a huge body.
    /// </summary>
    private const int MaxMessage = 1 << 20;

    /// <summary>
    /// Values sent in the Number field of Result replies.
    /// </summary>
    internal const int ResultOk = 0;
    internal const int ResultBadCommand = 1;
    internal const int ResultBadDevice = 2;
    internal const int ResultConnectionRefused = 3;

    private readonly PairRecordDirectory _pairRecords;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by the id handed out by AddDevice, which clients use as DeviceID.
    /// </summary>
    private readonly Dictionary<int, (string Serial, int ProductId, UsbMuxSession Session)> _devices = [];
    /// <summary>
    /// Each socket that sent Listen, together with the tag of that request; notices reuse the tag.
    /// </summary>
    private readonly List<(Socket Socket, uint Tag)> _listeners = [];
    private TcpListener? _listener;
    private int _nextDeviceId;
    /// <summary>
    /// Counts running tunnels; it is incremented before a tunnel task starts and decremented when
    /// the task ends.
    /// </summary>
    private int _openTunnels;

    public UsbmuxdServer(PairRecordDirectory pairRecords, ILogger logger)
    {
        _pairRecords = pairRecords ?? throw new ArgumentNullException(nameof(pairRecords));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Null until Start runs; when the endpoint asks for port 0, this reports the port actually
    /// bound.
    /// </summary>
    public EndPoint? LocalEndpoint => _listener?.LocalEndpoint;

    public bool HasOpenTunnels => Volatile.Read(ref _openTunnels) > 0;

    /// <summary>Listens on <paramref name="endpoint"/>; a <see cref="SocketException"/> when it is taken.</summary>
    public void Start(IPEndPoint endpoint)
    {
        var listener = new TcpListener(endpoint);
        // Binding happens here, so a port already in use throws out of Start before any accept
        // loop runs.
        listener.Start();
        _listener = listener;
        // The accept loop runs without being awaited and ends through _stop or the listener being
        // stopped.
        _ = AcceptLoopAsync(listener);
    }

    public int AddDevice(string serial, int productId, UsbMuxSession session)
    {
        int id;
        lock (_gate)
        {
            // Pre-increment makes the first id 1, and since the counter only grows, ids are never
            // reused within one server.
            id = ++_nextDeviceId;
            _devices[id] = (serial, productId, session);
        }
        // The notice is sent outside the lock because sending does blocking socket I/O.
        Notify(Attached(id, serial, productId));
        return id;
    }

    public void RemoveDevice(int deviceId)
    {
        lock (_gate)
        {
            // An unknown or already removed id returns early, so each device gets at most one
            // Detached notice.
            if (!_devices.Remove(deviceId))
                return;
        }
        Notify(new DictionaryNode { { "MessageType", new StringNode("Detached") }, { "DeviceID", new IntegerNode(deviceId) } });
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var client = await listener.AcceptSocketAsync(_stop.Token).ConfigureAwait(false);
                // Each client is served concurrently; the loop does not wait for one to finish
                // before accepting the next.
                _ = ServeClientAsync(client);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
        {
            // Stopped.
        }
    }

    private async Task ServeClientAsync(Socket client)
    {
        // Becomes true once a tunnel owns the socket, which stops the finally block from disposing
        // it.
        var handedOver = false;
        try
        {
            while (await ReadMessageAsync(client).ConfigureAwait(false) is { } message)
            {
                var (tag, request) = message;
                // A missing or non-string MessageType becomes an empty string, which Answer
                // rejects as a bad command.
                var type = request.TryGetValue("MessageType", out var t) && t is StringNode s ? s.Value : string.Empty;
                if (type == "Connect")
                {
                    // A failed Connect has already sent its error Result, so serving continues on
                    // the same socket.
                    handedOver = await ConnectAsync(client, tag, request).ConfigureAwait(false);
                    if (handedOver)
                        return;
                    continue;
                }
                if (type == "Listen")
                {
                    Send(client, tag, Result(ResultOk));
                    Dictionary<int, (string Serial, int ProductId, UsbMuxSession Session)> present;
                    lock (_gate)
                    {
                        // Copying the devices and registering the listener under one lock means a
                        // device added at the same time reaches this client through the copy, the
                        // later Notify, or both.
                        present = new(_devices);
                        _listeners.Add((client, tag));
                    }
                    foreach (var (id, device) in present)
                        Send(client, tag, Attached(id, device.Serial, device.ProductId));
                    continue;
                }
                // Every other request type gets exactly one reply built by Answer.
                Send(client, tag, Answer(type, request));
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
        {
            _logger.LogDebug("usbmuxd client left: {Message}", ex.Message);
        }
        finally
        {
            // Removing by socket also clears the entry of a client that never sent Listen, which
            // is a no-op.
            lock (_gate)
                _listeners.RemoveAll(l => l.Socket == client);
            if (!handedOver)
                client.Dispose();
        }
    }

    /// <summary>The reply to a request that is answered with one message.</summary>
    internal DictionaryNode Answer(string type, DictionaryNode request)
    {
        try
        {
            switch (type)
            {
                case "ListDevices":
                    var list = new ArrayNode();
                    lock (_gate)
                    {
                        // Devices are listed in ascending id order.
                        foreach (var (id, device) in _devices.OrderBy(d => d.Key))
                            list.Add(Attached(id, device.Serial, device.ProductId));
                    }
                    return new DictionaryNode { { "DeviceList", list } };
                case "ReadBUID":
                    return new DictionaryNode { { "BUID", new StringNode(_pairRecords.ReadOrCreateBuid()) } };
                case "ReadPairRecord":
                    // A missing record is answered with the bad device result rather than an empty
                    // PairRecordData.
                    return _pairRecords.Read(RecordId(request)) is { } record
                        ? new DictionaryNode { { "PairRecordData", new DataNode(record) } }
                        : Result(ResultBadDevice);
                case "SavePairRecord":
                    // PairRecordData must be a data node; anything else is a bad command and
                    // nothing is saved.
                    if (!request.TryGetValue("PairRecordData", out var data) || data is not DataNode bytes)
                        return Result(ResultBadCommand);
                    _pairRecords.Save(RecordId(request), bytes.Value);
                    return Result(ResultOk);
                case "DeletePairRecord":
                    _pairRecords.Delete(RecordId(request));
                    return Result(ResultOk);
                default:
                    return Result(ResultBadCommand);
            }
        }
        catch (ArgumentException ex)
        {
            _logger.LogWarning("usbmuxd {Type} refused: {Message}", type, ex.Message);
            return Result(ResultBadCommand);
        }
    }

    private async Task<bool> ConnectAsync(Socket client, uint tag, DictionaryNode request)
    {
        UsbMuxSession? session = null;
        // A missing or non-integer DeviceID leaves session null and leads to the bad device reply.
        if (request.TryGetValue("DeviceID", out var idNode) && idNode is IntegerNode id)
        {
            lock (_gate)
                session = _devices.TryGetValue((int)id.Value, out var device) ? device.Session : null;
        }
        if (session is null)
        {
            Send(client, tag, Result(ResultBadDevice));
            return false;
        }
        // The port arrives in network byte order inside a host integer.
        var port = request.TryGetValue("PortNumber", out var p) && p is IntegerNode n
            ? BinaryPrimitives.ReverseEndianness((ushort)n.Value)
            : (ushort)0;
        MuxConnection connection;
        try
        {
            // _stop lets Dispose cancel a connect that is still waiting; that
            // OperationCanceledException is not caught here and ends the client in
            // ServeClientAsync.
            connection = await session.ConnectAsync(port, _stop.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            _logger.LogDebug("usbmuxd connect to port {Port} failed: {Message}", port, ex.Message);
            // A refusal, a timeout and an ended session all get the same connection refused reply.
            Send(client, tag, Result(ResultConnectionRefused));
            return false;
        }
        // The OK reply is the last plist on this socket; after it, the tunnel carries raw bytes.
        Send(client, tag, Result(ResultOk));
        // Counting before Task.Run makes HasOpenTunnels true as soon as this method returns.
        Interlocked.Increment(ref _openTunnels);
        _ = Task.Run(async () =>
        {
            try
            {
                await MuxTunnel.RunAsync(client, connection, _logger).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Decrement(ref _openTunnels);
            }
        });
        return true;
    }

    private static string RecordId(DictionaryNode request) =>
        request.TryGetValue("PairRecordID", out var id) && id is StringNode s
            ? s.Value
            : throw new ArgumentException("PairRecordID missing");

    private static DictionaryNode Result(int number) => new()
    {
        { "MessageType", new StringNode("Result") },
        { "Number", new IntegerNode(number) },
    };

    /// <summary>
    /// The device id appears both at the top level and inside Properties, and the serial is put
    /// into the directory's canonical UDID form.
    /// </summary>
    private static DictionaryNode Attached(int id, string serial, int productId) => new()
    {
        { "MessageType", new StringNode("Attached") },
        { "DeviceID", new IntegerNode(id) },
        { "Properties", new DictionaryNode
            {
                { "ConnectionType", new StringNode("USB") },
                { "DeviceID", new IntegerNode(id) },
                { "ProductID", new IntegerNode(productId) },
                { "SerialNumber", new StringNode(PairRecordDirectory.CanonicalUdid(serial)) },
            }
        },
    };

    private void Notify(DictionaryNode message)
    {
        (Socket Socket, uint Tag)[] listeners;
        // Listeners are copied under the lock and sent to outside it, so a slow socket does not
        // hold _gate.
        lock (_gate)
            listeners = _listeners.ToArray();
        foreach (var (socket, tag) in listeners)
        {
            try
            {
                Send(socket, tag, message);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                // That listener is gone; its serving task drops it.
            }
        }
    }

    /// <summary>
    /// The length field counts the 16-byte header too, so a 300-byte XML body gives a length of
    /// 316.
    /// </summary>
    internal static byte[] EncodeMessage(uint tag, DictionaryNode message)
    {
        var body = PropertyList.SaveAsByteArray(message, PlistFormat.Xml);
        var packet = new byte[HeaderSize + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(packet, (uint)packet.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), PlistVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), PlistMessage);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), tag);
        body.CopyTo(packet, HeaderSize);
        return packet;
    }

    private static void Send(Socket socket, uint tag, DictionaryNode message)
    {
        var packet = EncodeMessage(tag, message);
        // Notices and replies may come from several tasks; one packet goes out whole.
        lock (socket)
            socket.Send(packet);
    }

    /// <summary>The next (tag, plist) from the client, or null when it closed.</summary>
    private static async Task<(uint Tag, DictionaryNode Message)?> ReadMessageAsync(Socket socket)
    {
        var header = new byte[HeaderSize];
        if (!await ReadExactlyAsync(socket, header).ConfigureAwait(false))
            return null;
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // A length under 16 or over 1 MiB, or a message type other than 8, throws IOException and
        // ends that client; the version field at offset 4 is not checked.
        if (length < HeaderSize || length > MaxMessage || BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)) != PlistMessage)
            throw new IOException($"unsupported usbmuxd message (length {length})");
        var body = new byte[length - HeaderSize];
        // A client that closes partway through the body is treated the same as a clean close.
        if (!await ReadExactlyAsync(socket, body).ConfigureAwait(false))
            return null;
        return (BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12)), PropertyList.LoadFromByteArray(body).AsDictionaryNode());
    }

    /// <summary>
    /// Receives until the buffer is full and returns false when the peer closes first (a zero-byte
    /// read), even after some bytes have arrived.
    /// </summary>
    private static async Task<bool> ReadExactlyAsync(Socket socket, byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = await socket.ReceiveAsync(buffer.AsMemory(offset), SocketFlags.None).ConfigureAwait(false);
            if (read == 0)
                return false;
            offset += read;
        }
        return true;
    }

    public void Dispose()
    {
        // Cancelling first ends the accept loop and any connect still waiting before the listener
        // and client sockets are closed.
        _stop.Cancel();
        _listener?.Stop();
        lock (_gate)
        {
            // Disposing listening sockets makes their serving tasks fail their reads and exit, and
            // those tasks then remove their own entries.
            foreach (var (socket, _) in _listeners)
                socket.Dispose();
            _listeners.Clear();
        }
    }
}
