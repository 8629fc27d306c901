using System.Threading.Channels;

namespace WeltaVio.Devices.HostInterop.AppleMux;

using WeltaVio.Core.Models;

/// <summary>
/// One endpoint's view of a muxed TCP connection: windowed sends and queued
/// receives over a usbmux session.
/// </summary>
internal sealed class MuxConnection
{
    /// <summary>Our receive capacity in bytes.</summary>
    internal const int ReceiveCapacity = 128 * 1024;

    private readonly UsbMuxSession _session;
    // Payload bytes delivered to the local endpoint but not yet read. Touched
    // only under _session.Gate.
    private int _buffered;
    private readonly Channel<byte[]> _incoming =
        Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private TaskCompletionSource _windowOpened = NewSignal();

    internal MuxConnection(UsbMuxSession session, ushort sourcePort, ushort destinationPort)
    {
        _session = session;
        SourcePort = sourcePort;
        DestinationPort = destinationPort;
    }

    internal TaskCompletionSource<bool> Established { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    public ushort SourcePort { get; }
    public ushort DestinationPort { get; }

    /// <summary>What we advertise in our 16-bit header field: capacity minus what is buffered, scaled down by 8 bits.</summary>
    internal ushort ReceiveWindowLocked =>
        (ushort)(Math.Max(0, ReceiveCapacity - _buffered) >> 8);

    internal MuxConnectionState State { get; set; }
    internal uint TxSeq { get; set; }
    internal uint TxAck { get; set; }
    internal uint RemoteAck { get; set; }
    internal uint RemoteWindow { get; set; }

    /// <summary>
    /// Send all of <paramref name="data"/>, honouring the peer's window. Each
    /// chunk the window allows is emitted under the session gate; when the
    /// window is full, waits until it opens again.
    /// </summary>
    public async Task SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        while (!data.IsEmpty)
        {
            Task windowOpened;
            lock (_session.Gate)
            {
                if (State != MuxConnectionState.Connected)
                {
                    throw new IOException($"Mux connection to port {DestinationPort} is closed");
                }

                var inFlight = TxSeq - RemoteAck;
                // The cap keeps each chunk within one packet's payload. inFlight is unsigned, so
                // it stays correct across sequence wraparound as long as TxSeq never runs more
                // than a window ahead of RemoteAck.
                var free = inFlight >= RemoteWindow ? 0 : (int)Math.Min(RemoteWindow - inFlight, 49116u);
                if (free > 0)
                {
                    var take = Math.Min(free, data.Length);
                    _session.SendTcpLocked(this, TcpFlags.Ack, data.Span[..take]);
                    TxSeq += (uint)take;
                    data = data[take..];
                    continue;
                }
                // The task is read under the gate, so a SignalWindowLocked that runs after the
                // lock is released still completes this same task and the wakeup is not lost.
                windowOpened = _windowOpened.Task;
            }
            // The loop re-checks State and the window after waking, since both a window update and
            // a close complete this signal.
            await windowOpened.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Next received payload, or null once the peer has closed its side.</summary>
    public async ValueTask<byte[]> ReceiveAsync(CancellationToken cancellationToken)
    {
        while (await _incoming.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
        {
            if (_incoming.Reader.TryRead(out var payload))
            {
                lock (_session.Gate)
                {
                    // 65536 bytes buffered leaves 128 KiB minus 64 KiB, so the advertised window
                    // is 256 units. Crossing back below that is when an explicit window update is
                    // worth sending.
                    var wasStalled = _buffered >= 65536;
                    _buffered -= payload.Length;
                    // A reader that had fallen behind announces the reopened
                    // window once it drains; otherwise nothing is written.
                    if (wasStalled && State == MuxConnectionState.Connected)
                    {
                        _session.SendTcpLocked(this, TcpFlags.Ack);
                    }
                }
                return payload;
            }
        }
        return null;
    }

    public void Close() => _session.Close(this);

    internal void DeliverLocked(byte[] payload)
    {
        _buffered += payload.Length;
        // The channel is unbounded, so TryWrite succeeds unless the writer has completed. After
        // close, a late payload is dropped but is still counted in _buffered.
        _incoming.Writer.TryWrite(payload);
    }

    internal void SignalWindowLocked()
    {
        // The signal is swapped before the old one completes. Because continuations run
        // asynchronously, a woken sender then sees the fresh task and not an already-completed
        // one.
        var old = _windowOpened;
        _windowOpened = NewSignal();
        old.TrySetResult();
    }

    internal void MarkClosedLocked()
    {
        State = MuxConnectionState.Closed;
        Established.TrySetResult(false);
        _incoming.Writer.TryComplete();
        // The window signal fires so that any sender blocked on a full window wakes, sees Closed
        // and throws.
        SignalWindowLocked();
    }

    private static TaskCompletionSource NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
}
