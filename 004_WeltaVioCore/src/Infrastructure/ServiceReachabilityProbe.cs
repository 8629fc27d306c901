using System.Net;
using System.Net.Sockets;

namespace WeltaVio.Core.Infrastructure;

/// <summary>
/// Tells whether something accepts TCP connections on a loopback port, without sending a request.
/// </summary>
public static class ServiceReachabilityProbe
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// True when a connection to 127.0.0.1:<paramref name="port"/> is accepted within
    /// <paramref name="timeout"/>; a refusal or a timeout gives false, cancellation throws.
    /// </summary>
    public static async Task<bool> IsServiceListeningAsync(int port, TimeSpan? timeout = null, CancellationToken token = default)
    {
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(token);
        attempt.CancelAfter(timeout ?? DefaultTimeout);
        using var client = new TcpClient(AddressFamily.InterNetwork);
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, port, attempt.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return false;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
