using System.Buffers.Binary;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Devices.HostInterop.AppleMux;

/// <summary>
/// One phone's usbmux link over its mux pipe: the version handshake, then TCP connections to the
/// phone's ports carried in Tcp frames. A dedicated thread reads the pipe; the session ends
/// (<see cref="Terminated"/>) when the pipe fails or closes, e.g. on unplug.
/// </summary>
internal sealed class UsbMuxSession : IDisposable
{
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    // Payload of the version-2 setup frame that follows the handshake.
    private const byte SetupPayload = 0x07;

    private readonly IMuxPipe _pipe;
    private readonly ILogger _logger;
    private readonly Dictionary<ushort, MuxConnection> _connections = [];
    private readonly TaskCompletionSource<int> _version = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _terminated = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _protocolVersion;
    private ushort _txSeq;
    private ushort _rxSeq;
    private ushort _nextPort = 1;
    private int _started;

    public UsbMuxSession(IMuxPipe pipe, ILogger logger)
    {
        _pipe = pipe ?? throw new ArgumentNullException(nameof(pipe));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Guards the connections' state and every write to the pipe.</summary>
    public object Gate { get; } = new();

    /// <summary>Completes once the link is gone.</summary>
    public Task Terminated => _terminated.Task;

    /// <summary>Runs the version handshake. Throws <see cref="TimeoutException"/> when the phone
    /// does not answer, <see cref="IOException"/> when the pipe fails.</summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
            throw new InvalidOperationException("usbmux session already started");
        new Thread(ReadLoop) { IsBackground = true, Name = "usbmux session" }.Start();
        lock (Gate)
            _pipe.Write(MuxFrame.EncodeVersionRequest());
        var version = await _version.Task.WaitAsync(HandshakeTimeout, cancellationToken).ConfigureAwait(false);
        lock (Gate)
        {
            _protocolVersion = version;
            if (version >= 2)
                _pipe.Write(MuxFrame.Encode(version, MuxProtocol.Setup, _txSeq++, _rxSeq, [SetupPayload], default));
        }
        _logger.LogDebug("usbmux session up (protocol version {Version})", version);
    }

    /// <summary>Opens a TCP connection to <paramref name="devicePort"/> on the phone.</summary>
    public async Task<MuxConnection> ConnectAsync(ushort devicePort, CancellationToken cancellationToken)
    {
        MuxConnection connection;
        lock (Gate)
        {
            if (_terminated.Task.IsCompleted)
                throw new IOException("usbmux session has ended");
            while (_connections.ContainsKey(_nextPort) || _nextPort == 0)
                _nextPort++;
            connection = new MuxConnection(this, _nextPort++, devicePort) { State = MuxConnectionState.Connecting };
            _connections[connection.SourcePort] = connection;
            SendTcpLocked(connection, TcpFlags.Syn);
            // The SYN takes one sequence number.
            connection.TxSeq = 1;
        }
        bool established;
        try
        {
            established = await connection.Established.Task.WaitAsync(ConnectTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            Close(connection);
            throw;
        }
        if (!established)
            throw new IOException($"device refused a connection to port {devicePort}");
        return connection;
    }

    /// <summary>Writes one Tcp frame for the connection: its sequence, acknowledgment and our
    /// receive window, then <paramref name="payload"/>. Caller holds <see cref="Gate"/>.</summary>
    public void SendTcpLocked(MuxConnection connection, TcpFlags flags, ReadOnlySpan<byte> payload = default)
    {
        var header = MuxFrame.EncodeTcpHeader(new TcpHeader(connection.SourcePort, connection.DestinationPort,
            connection.TxSeq, connection.TxAck, flags, connection.ReceiveWindowLocked));
        _pipe.Write(MuxFrame.Encode(_protocolVersion, MuxProtocol.Tcp, _txSeq++, _rxSeq, header, payload));
    }

    /// <summary>Resets the connection on the phone and closes it here.</summary>
    public void Close(MuxConnection connection)
    {
        lock (Gate)
        {
            if (connection.State == MuxConnectionState.Closed)
                return;
            try
            {
                if (!_terminated.Task.IsCompleted)
                    SendTcpLocked(connection, TcpFlags.Rst);
            }
            catch (IOException)
            {
                // The link is going anyway.
            }
            connection.MarkClosedLocked();
            _connections.Remove(connection.SourcePort);
        }
    }

    private void ReadLoop()
    {
        var buffer = new byte[MuxFrame.UsbMtu];
        var pending = new List<byte>();
        try
        {
            int read;
            while ((read = _pipe.Read(buffer)) > 0)
            {
                pending.AddRange(buffer.AsSpan(0, read));
                while (MuxFrame.TryTakeFrame(pending, out var frame))
                    Dispatch(frame);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidDataException
                                       or TimeoutException or System.ComponentModel.Win32Exception)
        {
            _logger.LogDebug(ex, "usbmux session read ended");
        }
        finally
        {
            Terminate();
        }
    }

    /// <summary>Handles one frame from the phone.</summary>
    internal void Dispatch(byte[] frame)
    {
        var protocol = MuxFrame.ReadProtocol(frame);
        if (protocol == MuxProtocol.Version)
        {
            // The reply carries the version the phone agrees to, after the 8-byte header.
            if (frame.Length >= MuxFrame.V1HeaderSize + 4)
                _version.TrySetResult((int)BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(MuxFrame.V1HeaderSize)));
            return;
        }
        var headerSize = MuxFrame.HeaderSize(_protocolVersion);
        lock (Gate)
        {
            if (_protocolVersion >= 2 && frame.Length >= MuxFrame.V2HeaderSize)
                _rxSeq = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(12));
            if (protocol != MuxProtocol.Tcp || frame.Length < headerSize + MuxFrame.TcpHeaderSize)
            {
                _logger.LogDebug("usbmux: {Protocol} frame of {Length} bytes ignored", protocol, frame.Length);
                return;
            }
            var tcp = MuxFrame.DecodeTcpHeader(frame.AsSpan(headerSize, MuxFrame.TcpHeaderSize));
            var payload = frame[(headerSize + MuxFrame.TcpHeaderSize)..];
            if (!_connections.TryGetValue(tcp.DestinationPort, out var connection))
                return;
            if (tcp.Flags.HasFlag(TcpFlags.Rst))
            {
                connection.MarkClosedLocked();
                _connections.Remove(connection.SourcePort);
                return;
            }
            connection.RemoteAck = tcp.Ack;
            connection.RemoteWindow = (uint)tcp.Window << 8;
            if (connection.State == MuxConnectionState.Connecting)
            {
                if (!tcp.Flags.HasFlag(TcpFlags.Syn | TcpFlags.Ack))
                    return;
                // The phone's SYN takes one of its sequence numbers.
                connection.TxAck = tcp.Seq + 1;
                connection.State = MuxConnectionState.Connected;
                SendTcpLocked(connection, TcpFlags.Ack);
                connection.Established.TrySetResult(true);
                return;
            }
            connection.SignalWindowLocked();
            if (payload.Length > 0)
            {
                connection.TxAck += (uint)payload.Length;
                connection.DeliverLocked(payload);
                SendTcpLocked(connection, TcpFlags.Ack);
            }
        }
    }

    private void Terminate()
    {
        lock (Gate)
        {
            foreach (var connection in _connections.Values)
                connection.MarkClosedLocked();
            _connections.Clear();
        }
        _version.TrySetException(new IOException("usbmux pipe closed during the handshake"));
        _terminated.TrySetResult();
    }

    public void Dispose()
    {
        _pipe.Dispose();
        // The read thread may still be blocked in a read the dispose cannot wake.
        Terminate();
    }
}
