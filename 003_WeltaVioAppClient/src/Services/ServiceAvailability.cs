using System.Net.Http;

namespace WeltaVio.App.Client.Services;

/// <summary>
/// Translates the host-specific service-link signal into the shell's host-neutral
/// <see cref="ConnectionState"/>. On WASM the signal is a probe of the service endpoint;
/// in-process it is the ipcListen watcher's state — the source differs, the
/// translation is identical.
/// </summary>
internal sealed class ServiceAvailability
{
    /// <summary>
    /// Starts at Checking, so the first report of any other state raises Changed.
    /// </summary>
    private ConnectionState _state = ConnectionState.Checking;

    /// <summary>
    /// Current connection state; <see cref="ConnectionState.Checking"/> until the first
    /// <see cref="Report"/> lands.
    /// </summary>
    internal ConnectionState State => _state;

    /// <summary>Raised after every state change.</summary>
    internal event Action? Changed;

    /// <summary>
    /// Records the latest signal. A same-state report is a no-op (no event) — hosts can
    /// poll at whatever frequency they like without re-rendering the shell needlessly.
    /// </summary>
    internal void Report(ConnectionState state)
    {
        // Repeat reports of the same state raise no event.
        if (_state == state)
        {
            return; // unchanged — nothing for subscribers to react to
        }

        _state = state;
        Changed?.Invoke();
    }

    /// <summary>
    /// Whether an HTTP request's result indicates the service link is down (an
    /// <see cref="HttpRequestException"/> anywhere in the inner-exception chain) rather than
    /// a mere application-level failure — the caller should <see cref="Report"/> Offline on
    /// a true result.
    /// </summary>
    internal static bool IndicatesServiceUnreachable(Exception exception)
    {
        // Recurses down InnerException. A wrapper over a transport failure still counts as
        // unreachable; any other exception chain returns false.
        return exception is HttpRequestException
            || (exception.InnerException is not null
                && IndicatesServiceUnreachable(exception.InnerException));
    }
}
