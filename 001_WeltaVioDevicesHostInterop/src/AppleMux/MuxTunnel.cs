using System.IO;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Devices.HostInterop.AppleMux;

/// <summary>
/// Bridges a local socket to a TCP connection on the device that is carried over usbmux.
/// </summary>
internal static class MuxTunnel
{
    /// <summary>Shuttles octets both ways until either side ends, then tears the connection
    /// down. The proxied session is dead the instant it breaks, so the partner pump is fated to
    /// fail either way; cancelling it first turns that teardown quiet instead of logging a
    /// shutdown race as an error on every ordinary disconnect.</summary>
    public static async Task RunAsync(Socket socket, MuxConnection connection, ILogger logger)
    {
        // Disposed only after both pumps have been awaited, so neither can observe a disposed
        // token source.
        using var stop = new CancellationTokenSource();
        // The stream owns the socket, so disposing the stream also closes the socket.
        var stream = new NetworkStream(socket, ownsSocket: true);
        try
        {
            var upstream = PumpToDeviceAsync(stream, connection, stop.Token);
            var downstream = PumpToClientAsync(stream, connection, stop.Token);
            try
            {
                // Waits only for the first pump to finish; its exception is observed later through
                // WhenAll.
                await Task.WhenAny(upstream, downstream).ConfigureAwait(false);
            }
            finally
            {
                // First end wins; the survivor must not outlive the connection it shares a
                // transport with, and it must not be left to fail as unobserved tasks.
                stop.Cancel();
                // Closing the connection before awaiting the pumps makes a ReceiveAsync blocked on
                // the device side return or throw instead of hanging.
                connection.Close();
                socket.Dispose();
            }
            try
            {
                // Both can throw (a local read failure beside the handler's transport exit);
                // note WhenAll, not the re-awaited WhenAny — the survivor is cancelled.
                await Task.WhenAll(upstream, downstream).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException
                or OperationCanceledException or ObjectDisposedException)
            {
                // These exception types are ordinary teardown and are logged at debug level; any
                // other type propagates to the caller.
                logger.LogDebug(ex, "usbmux tunnel to port {Port} closed", connection.DestinationPort);
            }
        }
        finally
        {
            await stream.DisposeAsync();
        }
    }

    /// <summary>
    /// Client octets become device octets. End-of-stream sends nothing.
    /// </summary>
    private static async Task PumpToDeviceAsync(NetworkStream stream, MuxConnection connection,
        CancellationToken cancellationToken)
    {
        // Reads are capped at what one frame can carry, so each send fits in a single frame.
        var buffer = new byte[MuxFrame.MaxTcpPayload];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await connection.SendAsync(buffer.AsMemory(..read), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>Device octets become client octets until the connection yields no more.</summary>
    private static async Task PumpToClientAsync(NetworkStream stream, MuxConnection connection,
        CancellationToken cancellationToken)
    {
        // A null payload ends the loop and counts as a normal device-side close.
        while (await connection.ReceiveAsync(cancellationToken).ConfigureAwait(false) is { } payload)
        {
            await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        }
    }
}
