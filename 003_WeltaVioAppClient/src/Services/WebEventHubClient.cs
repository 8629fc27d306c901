/*
 * Manages one lazily built SignalR connection to the events hub, authenticated by the token
 * provider and with automatic reconnect enabled. StartAsync builds the connection if needed and
 * starts it. An unauthorized start failure runs the reauthenticate callback, disposes that
 * connection and retries on a freshly built one, up to MaxUnauthorizedRetries times. State
 * transitions are reported through ConnectionStateChanged, and after an automatic reconnect the
 * Reconnected callback runs so callers can resync. On and InvokeAsync pass straight through to the
 * connection and require that one has already been built.
 */
using System.Net;

using Microsoft.AspNetCore.SignalR.Client;

using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Owns the browser's authenticated SignalR hub lifecycle. Hub method
/// invocations and server-event subscriptions go through this type so the
/// access token and automatic reconnect are defined in one place.
/// </summary>
internal sealed class WebEventHubClient : IAsyncDisposable
{
    /// <summary>
    /// The attempt counter starts at 0, so attempts 0, 1 and 2 may recover from a 401 and start
    /// runs at most four times; a 401 on attempt 3 is rethrown like any other failure.
    /// </summary>
    internal const int MaxUnauthorizedRetries = 3;

    private readonly Uri _baseAddress;
    /// <summary>
    /// Assigned as the SignalR AccessTokenProvider, so the token is read when the connection
    /// negotiates rather than captured once here.
    /// </summary>
    private readonly Func<Task<string?>> _tokenProvider;
    private readonly Func<CancellationToken, Task> _reauthenticate;
    private HubConnection? _connection;

    /// <summary>
    /// Callback fired after a successful SignalR automatic reconnect.
    /// </summary>
    internal Func<Task>? Reconnected;

    internal WebEventHubClient(
        Uri baseAddress,
        Func<Task<string?>> tokenProvider,
        Func<CancellationToken, Task>? reauthenticate = null)
    {
        _baseAddress = baseAddress ?? throw new ArgumentNullException(nameof(baseAddress));
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        // Without a callback, a 401 still triggers rebuild-and-retry, just with no renewal step in
        // between.
        _reauthenticate = reauthenticate ?? (static _ => Task.CompletedTask);
    }

    internal Uri HubUrl => new(_baseAddress, "/hubs/events");

    internal bool IsConnected => _connection?.State == HubConnectionState.Connected;

    internal string? ConnectionId => _connection?.ConnectionId;

    internal event Action<bool>? ConnectionStateChanged;

    internal async Task StartAsync(CancellationToken cancellationToken = default)
    {
        for (var attempt = 0;; attempt++)
        {
            EnsureConnection();
            // Connecting, Connected or Reconnecting all return at once, so StartAsync does not
            // wait for an in-progress start or reconnect to finish.
            if (_connection!.State != HubConnectionState.Disconnected)
            {
                return;
            }

            try
            {
                await _connection.StartAsync(cancellationToken).ConfigureAwait(false);
                ConnectionStateChanged?.Invoke(IsConnected);
                return;
            }
            catch (Exception ex) when (attempt < MaxUnauthorizedRetries && IsUnauthorized(ex))
            {
                // 401 is the one recoverable start failure: renew the
                // session and rebuild the connection so tokenProvider
                // supplies the renewed token.
                try
                {
                    // If renewal itself fails, its exception propagates in place of the original
                    // 401, after the connection is discarded and false is reported.
                    await _reauthenticate(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    await DiscardConnectionAsync().ConfigureAwait(false);
                    ConnectionStateChanged?.Invoke(false);
                    throw;
                }

                // Clearing the field makes the next loop iteration's EnsureConnection build a new
                // connection.
                await DiscardConnectionAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Other failures, and a 401 once retries run out, leave the current connection in
                // place, so a later StartAsync tries again on it.
                ConnectionStateChanged?.Invoke(false);
                throw;
            }
        }
    }

    private void EnsureConnection()
    {
        if (_connection is not null)
        {
            return;
        }

        _connection = new HubConnectionBuilder()
            .WithUrl(HubUrl, options => options.AccessTokenProvider = _tokenProvider)
            .WithAutomaticReconnect()
            .Build();

        // These handlers attach once per built connection, because EnsureConnection returns early
        // whenever a connection already exists.
        _connection.Reconnected += async _ =>
        {
            ConnectionStateChanged?.Invoke(true);
            try
            {
                // With no Reconnected callback set, a completed task is awaited instead.
                await (Reconnected?.Invoke() ?? Task.CompletedTask).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A failed resync must not escape the event handler; the
                // next reconnect tries again.
            }
        };
        _connection.Reconnecting += _ =>
        {
            ConnectionStateChanged?.Invoke(false);
            return Task.CompletedTask;
        };
        _connection.Closed += _ =>
        {
            ConnectionStateChanged?.Invoke(false);
            return Task.CompletedTask;
        };
    }

    private async Task DiscardConnectionAsync()
    {
        var previous = _connection;
        _connection = null;
        if (previous is not null)
        {
            try
            {
                await previous.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The connection never reached Connected; any cleanup
                // failure is secondary to re-arming a fresh connection.
            }
        }
    }

    /// <summary>
    /// Walks the InnerException chain. When no status code is set, a message containing
    /// "Unauthorized" in any casing also counts.
    /// </summary>
    private static bool IsUnauthorized(Exception ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException http)
            {
                if (http.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return true;
                }

                if (http.StatusCode is null
                    && http.Message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    internal IDisposable On<TEvent>(string methodName, Action<TEvent> handler)
        where TEvent : EventBase
    {
        ArgumentException.ThrowIfNullOrEmpty(methodName);
        ArgumentNullException.ThrowIfNull(handler);
        // The field is set by EnsureConnection even when start then fails with a non-401 error, so
        // this passes in that case too; it is null only before the first start, after a discard,
        // or after dispose.
        if (_connection is null)
        {
            throw new InvalidOperationException("StartAsync must be called before registering handlers.");
        }

        return _connection.On(methodName, handler);
    }

    internal Task InvokeAsync(string methodName, object argument, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(methodName);
        if (_connection is null)
        {
            throw new InvalidOperationException("StartAsync must be called before invoking hub methods.");
        }

        return _connection.InvokeAsync(methodName, argument, cancellationToken);
    }

    /// <summary>
    /// Disposal clears the field, so a later StartAsync would build a fresh connection.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_connection is null)
        {
            return;
        }

        await _connection.DisposeAsync().ConfigureAwait(false);
        _connection = null;
    }
}
