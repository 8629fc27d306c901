/*
 * Passes an activation URI from one instance to another over a named pipe. TryForwardAsync
 * connects as a client within ConnectTimeoutMs, writes the URI as UTF-8 bytes, and closes the
 * pipe. Listen starts one background loop that opens a server instance per connection and reads
 * until the client closes. Any non-blank text read is handed to the callback. Errors go to
 * _reportError instead of being thrown, and Dispose stops the loop by cancelling its token.
 */
using System.IO.Pipes;
using System.Text;
using Serilog;
using WeltaVio.Core.Infrastructure;

namespace WeltaVio.App.Shell.Startup;

/// <summary>
/// Hands an activation URI from a follower launch to the running owner over a named pipe.
/// The URI is written as a single payload, then the connection is closed. There is no acknowledgement;
/// an unreachable owner returns false and the failure is reported.
/// </summary>
internal sealed class NamedPipeActivationForwarder : IActivationForwarder, IDisposable
{
    private readonly string _pipeName;
    private readonly Action<Exception, string> _reportError;
    private readonly CancellationTokenSource _listenerStopped = new();
    private Task? _listener;

    internal NamedPipeActivationForwarder(string pipeName, Action<Exception, string>? reportError = null)
    {
        _pipeName = pipeName;
        _reportError = reportError ?? ((_, _) => { });
    }

    public async Task<bool> TryForwardAsync(string uri, CancellationToken cancellationToken = default)
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".",
                _pipeName,
                PipeDirection.Out,
                PipeOptions.Asynchronous);
            // If no server accepts within ConnectTimeoutMs (2000 ms), this throws a
            // TimeoutException, which the catch turns into false.
            await client.ConnectAsync(ConnectTimeoutMs, cancellationToken).ConfigureAwait(false);
            var payload = Encoding.UTF8.GetBytes(uri);
            await client.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
            await client.FlushAsync(cancellationToken).ConfigureAwait(false);
            // True means only that the bytes were written and flushed, not that the owner acted on
            // them.
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _reportError(exception, "Could not forward the activation to the running shell.");
            return false;
        }
    }

    public void Listen(Action<string> onActivation)
    {
        // Later calls are ignored, so only one loop runs and it keeps the callback from the first
        // call.
        if (_listener is not null)
        {
            return;
        }

        _listener = Task.Run(() => AcceptLoopAsync(onActivation, _listenerStopped.Token));
    }

    /// <summary>Accepts forwarded URIs until the listener is stopped.</summary>
    private async Task AcceptLoopAsync(Action<string> onActivation, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Each pass creates a fresh server instance that serves one client and is disposed
                // before the next pass.
                using var server = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                using var reader = new StreamReader(server, Encoding.UTF8);
                // The client closing its stream ends the payload, which is why the whole stream is
                // read to the end.
                var uri = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(uri))
                {
                    onActivation(uri);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Dispose, including an interrupted wait for a connection, ends
                // the loop.
                break;
            }
            catch (Exception exception)
            {
                // Any other failure is reported and the loop goes on to accept the next
                // connection.
                _reportError(exception, "Activation listener connection failed.");
            }
        }
    }

    internal const int ConnectTimeoutMs = 2000;

    public void Dispose()
    {
        // Cancelling before disposing wakes any pending WaitForConnectionAsync, so the loop exits.
        _listenerStopped.Cancel();
        _listenerStopped.Dispose();
    }
}
